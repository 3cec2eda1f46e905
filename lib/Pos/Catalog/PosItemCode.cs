using Garvora.Orders.Hall;

namespace Garvora.Pos.Catalog;

/// <summary>Короткие коды товаров (PosCode) для набора на кассе.</summary>
public static class PosItemCode
{
    /// <summary>Код → товар; при повторе кода берётся первый товар в порядке меню.</summary>
    public static Dictionary<string, CdnMenuItem> CodeMap(IEnumerable<CdnCategory> categories)
    {
        var map = new Dictionary<string, CdnMenuItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in categories.SelectMany(c => c.Items))
        {
            if (item.PosCode?.Trim() is { Length: > 0 } code) map.TryAdd(code, item);
        }
        return map;
    }

    /// <summary>Товар с кодом, равным набранному целиком; null — такого нет.</summary>
    public static CdnMenuItem? Find(IEnumerable<CdnCategory> categories, string code) =>
        CodeMap(categories).GetValueOrDefault(code.Trim());
}
