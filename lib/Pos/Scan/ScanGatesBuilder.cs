using Garvora.Orders.Hall;

namespace Garvora.Pos.Scan;

/// <summary>Проверки сканирования по меню точки.</summary>
public static class ScanGatesBuilder
{
    /// <summary>Товар меню по id; нет в меню — null.</summary>
    public static CdnMenuItem? MenuItemOf(IEnumerable<CdnCategory> categories, string id) =>
        categories.SelectMany(c => c.Items).FirstOrDefault(i => i.Id == id);
}
