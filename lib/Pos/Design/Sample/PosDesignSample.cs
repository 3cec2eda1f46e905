using Garvora.Orders.Hall;

namespace Garvora.Pos.Design.Sample;

/// Строка образца чека: товар, имя, количество, цена за единицу.
public sealed record PosDesignSampleLine(string ItemId, string Name, double Quantity, double Price);

/// Образец для экрана продажи в режиме настройки: чек из нескольких строк.
public sealed record PosDesignSampleData(IReadOnlyList<PosDesignSampleLine> Ticket, string Currency);

/// <summary>
/// Образец чека для режима настройки: первые товары разных категорий меню точки (до четырёх,
/// у второй строки — два). Без меню — строки без товара (пустой id, как у строки чека) и без имени: экран подпишет их сам.
/// </summary>
public static class PosDesignSample
{
    public const int Lines = 4;

    public static PosDesignSampleData Build(string? businessType, CdnMenu? menu, string currency)
    {
        var picked = new List<CdnMenuItem>();
        foreach (var c in menu?.Categories ?? [])
            if (c.Items.FirstOrDefault(i => picked.All(p => p.Id != i.Id)) is { } item && picked.Count < Lines) picked.Add(item);
        foreach (var item in menu?.Categories.SelectMany(c => c.Items) ?? [])
            if (picked.Count < Lines && picked.All(p => p.Id != item.Id)) picked.Add(item);
        var lines = picked.Count > 0
            ? picked.Select((i, n) => new PosDesignSampleLine(i.Id, i.Name, n == 1 ? 2 : 1, i.Price)).ToList()
            : Enumerable.Range(0, Lines).Select(n => new PosDesignSampleLine("", "", n == 1 ? 2 : 1, 100 * (n + 1))).ToList();
        return new PosDesignSampleData(lines, currency);
    }
}
