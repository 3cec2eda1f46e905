/*
 * Gives the quick-menu editor its wording in two fixed, shared instances: English for locales
 * starting with "en" and Russian otherwise. Fill puts values into named placeholders such as
 * {list}, {n} and {id}. Outcome takes the kind of a save result, given as the name of a
 * QuickMenuSaveKind member, and turns it into the cashier's message. It gives null when the menu
 * was written, Denied, Offline, Stale or NoRoom for those four kinds, and SaveFailed for any other
 * string.
 */
namespace Garvora.Pos.Service.QuickMenu;

/// <summary>Тексты редактора быстрого меню (русский; английский для "en"). Подстановки — {имя}.</summary>
public sealed record PosQuickMenuEditTexts
{
    /// <summary>
    /// The "" defaults keep every text non-null.
    /// </summary>
    public string QmEditTitle { get; init; } = "";
    public string SearchPlaceholder { get; init; } = "";
    public string ListHint { get; init; } = "";
    /// <summary>{list}</summary>
    public string PriceListNote { get; init; } = "";
    /// <summary>{n}</summary>
    public string Found { get; init; } = "";
    public string NothingFound { get; init; } = "";
    public string EmptyTab { get; init; } = "";
    public string EmptySlot { get; init; } = "";
    /// <summary>{id}</summary>
    public string TileRow { get; init; } = "";
    public string Missing { get; init; } = "";
    public string MoveUp { get; init; } = "";
    public string AddToTab { get; init; } = "";
    public string AddToQuick { get; init; } = "";
    public string Rename { get; init; } = "";
    public string RenameHint { get; init; } = "";
    public string Remove { get; init; } = "";
    public string Saving { get; init; } = "";
    /// <summary>
    /// Outcome never returns this text, because a written save gives null there.
    /// </summary>
    public string Saved { get; init; } = "";
    /// <summary>{n}</summary>
    public string Added { get; init; } = "";
    /// <summary>
    /// Outcome returns this text for the Refused kind.
    /// </summary>
    public string NoRoom { get; init; } = "";
    public string Denied { get; init; } = "";
    public string Offline { get; init; } = "";
    public string Stale { get; init; } = "";
    /// <summary>
    /// This is Outcome's fallback for any kind string other than the five names it matches.
    /// </summary>
    public string SaveFailed { get; init; } = "";
    public string ApDone { get; init; } = "";
    public string Cancel { get; init; } = "";

    /// <summary>
    /// The match is ordinal and replaces every occurrence. With name "list" and value "Main",
    /// PriceListNote reads "Prices from the “Main” price list.". A template without the placeholder
    /// stays as it is.
    /// </summary>
    public static string Fill(string template, string name, string value) =>
        template.Replace("{" + name + "}", value, StringComparison.Ordinal);

    /// <summary>
    /// Only locales starting with "en", case ignored, get English. Null, empty and all other
    /// locales fall back to Russian.
    /// </summary>
    public static PosQuickMenuEditTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    /// <summary>Текст итога записи для кассира; null — записано.</summary>
    public string? Outcome(string kind) => kind switch
    {
        nameof(QuickMenuSaveKind.Written) => null,
        nameof(QuickMenuSaveKind.Denied) => Denied,
        nameof(QuickMenuSaveKind.Offline) => Offline,
        nameof(QuickMenuSaveKind.Stale) => Stale,
        nameof(QuickMenuSaveKind.Refused) => NoRoom,
        _ => SaveFailed,
    };

    /// <summary>
    /// The Russian set uses the same placeholders as En: {list}, {n} in Found and Added, and {id}.
    /// </summary>
    private static readonly PosQuickMenuEditTexts Ru = new()
    {
        QmEditTitle = "Быстрое меню",
        SearchPlaceholder = "Найти товар",
        ListHint = "Строки вкладки по порядку. Найдите товар, чтобы добавить его на вкладку или плиткой.",
        PriceListNote = "Цены — по прайс-листу «{list}».",
        Found = "Найдено: {n}",
        NothingFound = "Ничего не найдено.",
        EmptyTab = "На вкладке пока пусто.",
        EmptySlot = "свободно",
        TileRow = "★ плитка {id}",
        Missing = "нет в меню",
        MoveUp = "↑",
        AddToTab = "+ на вкладку",
        AddToQuick = "★ плиткой",
        Rename = "Название",
        RenameHint = "Пусто — название товара.",
        Remove = "Убрать",
        Saving = "Сохраняем…",
        Saved = "Быстрое меню сохранено.",
        Added = "Добавлено на вкладку ★{n}.",
        NoRoom = "Места нет: вкладки заполнены или плиток уже предел.",
        Denied = "Быстрое меню меняет администратор зала.",
        Offline = "Нет сети: быстрое меню не сохранить.",
        Stale = "Меню только что поменяли на другой кассе. Откройте редактор заново.",
        SaveFailed = "Не сохранено. Повторите.",
        ApDone = "Готово",
        Cancel = "Отмена",
    };

    /// <summary>
    /// This is the English set, returned only when ForLocale sees an "en" prefix.
    /// </summary>
    private static readonly PosQuickMenuEditTexts En = new()
    {
        QmEditTitle = "Quick menu",
        SearchPlaceholder = "Find an item",
        ListHint = "The tab's rows in order. Find an item to add it to the tab or as a tile.",
        PriceListNote = "Prices from the “{list}” price list.",
        Found = "Found: {n}",
        NothingFound = "Nothing found.",
        EmptyTab = "The tab is empty so far.",
        EmptySlot = "free",
        TileRow = "★ tile {id}",
        Missing = "not in the menu",
        MoveUp = "↑",
        AddToTab = "+ to tab",
        AddToQuick = "★ as tile",
        Rename = "Name",
        RenameHint = "Empty — the item's name.",
        Remove = "Remove",
        Saving = "Saving…",
        Saved = "Quick menu saved.",
        Added = "Added to tab ★{n}.",
        NoRoom = "No room: the tabs are full or the tile limit is reached.",
        Denied = "The quick menu is changed by a floor admin.",
        Offline = "Offline: the quick menu cannot be saved.",
        Stale = "The menu was just changed on another till. Open the editor again.",
        SaveFailed = "Not saved. Try again.",
        ApDone = "Done",
        Cancel = "Cancel",
    };
}
