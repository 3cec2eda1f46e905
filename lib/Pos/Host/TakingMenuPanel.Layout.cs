using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Host;

public static partial class TakingMenuPanel
{
    /// <summary>Ячейки панели, которые умеет экран.</summary>
    private static readonly HashSet<string> Cells = new(StringComparer.Ordinal) { "search", "clock" };

    /// <summary>Ячейки панели над меню по порядку зоны "menuPanel" раскладки; без раскладки — пусто.</summary>
    public static IReadOnlyList<string> Row(PosViewSettings view, PosScreenView screen) =>
        screen.Zone("menuPanel").Where(Cells.Contains).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>Поиск стоит полем в панели над меню (и всегда открыт).</summary>
    public static bool SearchField(PosViewSettings view, PosScreenView screen) => Row(view, screen).Contains("search");

    /// <summary>
    /// Подсказка поля поиска: своя из вида точки (appearance "searchPlaceholder"), иначе по виду заведения — товары
    /// у магазина, блюда у прочих.
    /// </summary>
    public static string Placeholder(string? locale, string? businessType, PosViewSettings view)
    {
        if ((string?)PosTicketWebAppearance.Parse(view.AppearanceJson)?["searchPlaceholder"] is { Length: > 0 } own) return own;
        var t = PosCatalogSearchTexts.ForLocale(locale);
        return businessType?.ToLowerInvariant() is "retail" or "shop" or "store" or "grocery" or "pharmacy"
            ? t.PlaceholderGoods
            : t.PlaceholderDishes;
    }
}
