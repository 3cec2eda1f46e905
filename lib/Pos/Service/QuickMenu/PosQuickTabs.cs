using Garvora.Orders.Hall;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;

namespace Garvora.Pos.Service.QuickMenu;

/// <summary>Где стоят фишки вкладок быстрого меню: нигде, в полосе категорий или своей строкой над меню.</summary>
public enum PosQuickChipsPlace
{
    None,
    Strip,
    QuickRow,
}

/// <summary>
/// Вкладки быстрого меню на экране: какие видны, где их фишки, какая вкладка открыта (и тогда заменяет меню), с какой
/// вкладки экран начинает для точки и кассира.
/// </summary>
public static class PosQuickTabs
{
    /// <summary>Вкладки с позициями (при расстановке — все, чтобы было куда ставить); блок скрыт — ни одной.</summary>
    public static IReadOnlyList<int> Visible(IReadOnlyList<IReadOnlyList<string>> tabs, bool shown, bool arranging) =>
        !shown ? [] : Enumerable.Range(0, tabs.Count).Where(i => arranging || tabs[i].Count > 0).ToList();

    /// <summary>Блоки колонки меню по порядку раскладки: зона, где стоит полоса категорий (или быстрое меню).</summary>
    public static IReadOnlyList<string> MenuColumnOrder(PosScreenView screen) =>
        screen.Resolved is { } r && (r.Placement.GetValueOrDefault("categoryStrip") ?? r.Placement.GetValueOrDefault("quickMenu")) is { } zone
            ? screen.Zone(zone) : [];

    /// <summary>
    /// Место фишек: без вкладок и во время поиска — нигде; при меню-«мега», без полосы категорий или когда раскладка
    /// ставит быстрое меню отдельным блоком — своей строкой; иначе — в полосе категорий.
    /// </summary>
    public static PosQuickChipsPlace Place(int visible, bool mega, IReadOnlyList<string> menuColumn, bool stripShown, bool searching) =>
        visible == 0 || searching ? PosQuickChipsPlace.None
        : mega || !stripShown || menuColumn.Contains("quickMenu") ? PosQuickChipsPlace.QuickRow
        : PosQuickChipsPlace.Strip;

    /// <summary>Открытая вкладка заменяет меню, пока блок показан и ничего не ищется.</summary>
    public static int? Replacing(int? active, bool shown, string query) =>
        shown && active is { } tab && query.Trim().Length == 0 ? tab : null;

    /// <summary>Вкладка, с которой работают команды быстрого меню: открытая, иначе первая.</summary>
    public static int DefaultTab(int? active) => active ?? 0;

    public static int? Toggle(int? active, int tab) => active == tab ? null : tab;

    /// <summary>
    /// Вкладка при смене точки или кассира (<paramref name="key"/>): с настройкой «первая непустая» — первая вкладка с
    /// позициями, иначе ни одна; пока ключ тот же — как была.
    /// </summary>
    public static (int? Active, string? Key) Start(int? active, string? startedFor, string key, bool firstNonEmpty, bool shown,
        bool mega, bool stripShown, IReadOnlyList<IReadOnlyList<string>> tabs)
    {
        if (key == startedFor) return (active, startedFor);
        if (!firstNonEmpty || !shown) return (null, key);
        var first = Enumerable.Range(0, tabs.Count).FirstOrDefault(i => tabs[i].Count > 0, -1);
        return (first >= 0 ? first : null, key);
    }

    /// <summary>Отпечаток того, что показывает меню от быстрого меню: открытая вкладка, строки вкладок и плитки.</summary>
    public static string Signature(int? replacing, PosViewSettings view) =>
        replacing + "|" + string.Join(";", view.QuickMenuTabs.Select(t => string.Join(",", t)))
        + "|" + string.Join(";", view.QuickTiles.Values.Select(t => t.Id + ":" + t.ItemId + ":" + t.Label + ":" + t.Quantity + ":" + t.Summary));

    /// <summary>Позиции вкладки <paramref name="tab"/> (нет такой — пусто).</summary>
    public static IReadOnlyList<PosFavoriteItem> Items(PosViewSettings view, int tab, IReadOnlyList<CdnCategory> categories,
        IReadOnlyDictionary<string, string> names) =>
        tab >= 0 && tab < view.QuickMenuTabs.Count
            ? PosFavorites.Entries(view.QuickMenuTabs[tab], PosFavorites.Resolver(categories), view.QuickTiles, names, DateTimeOffset.UtcNow)
            : [];
}

/// <summary>Тексты фишек вкладок быстрого меню (русский; английский для "en").</summary>
public sealed record PosQuickTabTexts
{
    /// <summary>{n}</summary>
    public string QmTabAria { get; init; } = "";

    public static string Fill(string template, string name, string value) =>
        template.Replace("{" + name + "}", value, StringComparison.Ordinal);

    public static PosQuickTabTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true
            ? new() { QmTabAria = "Quick menu, tab {n}" }
            : new() { QmTabAria = "Быстрое меню, вкладка {n}" };
}

/// <summary>Тексты плитки быстрого меню (русский; английский для "en").</summary>
public sealed record PosQuickTileFaceTexts
{
    /// <summary>{price}</summary>
    public string PriceFrom { get; init; } = "";
    public string StopBadge { get; init; } = "";
    /// <summary>{name}</summary>
    public string TileAria { get; init; } = "";

    public static string Fill(string template, string name, string value) =>
        template.Replace("{" + name + "}", value, StringComparison.Ordinal);

    public static PosQuickTileFaceTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true
            ? new() { PriceFrom = "from {price}", StopBadge = "Not available", TileAria = "Add {name}" }
            : new() { PriceFrom = "от {price}", StopBadge = "Нет в продаже", TileAria = "Добавить {name}" };
}
