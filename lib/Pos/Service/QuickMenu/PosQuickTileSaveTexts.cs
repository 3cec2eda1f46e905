/*
 * Holds the Russian and English texts of the dialog that saves a ticket line as a quick menu tile.
 * ForLocale returns one of two shared static instances, and Fill fills one {name} placeholder per
 * call, so a text with several placeholders takes one Fill call for each.
 */
namespace Garvora.Pos.Service.QuickMenu;

/// <summary>Тексты сохранения строки чека плиткой быстрого меню (русский; английский для "en"). Подстановки — {имя}.</summary>
public sealed record PosQuickTileSaveTexts
{
    /// <summary>
    /// The command's own label; the three texts after it give the reason the command cannot run: no
    /// right to change the menu, no selected line, or a by-weight item.
    /// </summary>
    public string Command { get; init; } = "";
    public string CommandNoRight { get; init; } = "";
    public string CommandNoLine { get; init; } = "";
    public string CommandWeight { get; init; } = "";
    /// <summary>{name}</summary>
    public string CommandFor { get; init; } = "";
    public string Title { get; init; } = "";
    /// <summary>{name}</summary>
    public string Intro { get; init; } = "";
    public string Label { get; init; } = "";
    public string Name { get; init; } = "";
    public string NameLabel { get; init; } = "";
    public string NameHint { get; init; } = "";
    public string TabLabel { get; init; } = "";
    /// <summary>{n}, {count}, {max}</summary>
    public string TabOption { get; init; } = "";
    /// <summary>
    /// QtyHint states the 1 to 99 range of the per-tap quantity.
    /// </summary>
    public string Qty { get; init; } = "";
    public string QtyLabel { get; init; } = "";
    public string QtyHint { get; init; } = "";
    /// <summary>
    /// The note applies to lines with a marking code or serial number (HasMarks); FromLine copies
    /// neither into the tile.
    /// </summary>
    public string MarksNote { get; init; } = "";
    public string Save { get; init; } = "";
    public string Saving { get; init; } = "";
    public string Cancel { get; init; } = "";
    /// <summary>{name}, {n}</summary>
    public string Saved { get; init; } = "";
    /// <summary>{name}, {n}</summary>
    public string Replaced { get; init; } = "";
    /// <summary>{n}</summary>
    public string Full { get; init; } = "";
    /// <summary>
    /// Full and Limit match the two PosQuickTileSaveResult reasons: the tab has no free row, or the
    /// location has no room for another tile.
    /// </summary>
    public string Limit { get; init; } = "";
    public string LineGone { get; init; } = "";
    public string SaveFailed { get; init; } = "";

    /// <summary>
    /// Replaces every occurrence of the placeholder, compared ordinally; a template without it
    /// comes back unchanged. Example: Fill("★{n} · {count}/{max}", "n", "2") gives "★2 ·
    /// {count}/{max}", and {count} and {max} still need their own calls.
    /// </summary>
    public static string Fill(string template, string name, string value) =>
        template.Replace("{" + name + "}", value, StringComparison.Ordinal);

    /// <summary>
    /// Any locale starting with "en", in any case ("en", "EN", "en-GB"), gets English; null, empty
    /// and every other locale get Russian.
    /// </summary>
    public static PosQuickTileSaveTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    /// <summary>Тексты для языка <paramref name="locale"/> (то же, что <see cref="ForLocale"/>).</summary>
    public static PosQuickTileSaveTexts Of(string? locale) => ForLocale(locale);

    /// <summary>
    /// Shared by every caller, so a changed copy is made with a with expression and never by
    /// editing this instance.
    /// </summary>
    private static readonly PosQuickTileSaveTexts Ru = new()
    {
        Command = "В быстрое меню",
        CommandNoRight = "Быстрое меню меняет администратор зала.",
        CommandNoLine = "Выберите строку чека.",
        CommandWeight = "Весовой товар плиткой не сохраняется.",
        CommandFor = "Сохранить «{name}» плиткой",
        Title = "Плитка быстрого меню",
        Intro = "«{name}» с выбранными опциями станет плиткой: одно нажатие — и строка в чеке.",
        Label = "Вкладка быстрого меню",
        Name = "Название",
        NameLabel = "Название плитки",
        NameHint = "Пусто — название товара.",
        TabLabel = "Вкладка",
        TabOption = "★{n} · {count}/{max}",
        Qty = "Кол-во",
        QtyLabel = "Количество за нажатие",
        QtyHint = "Целое число от 1 до 99.",
        MarksNote = "Коды маркировки и серийные номера в плитку не попадают: их вводят при каждой продаже.",
        Save = "Сохранить",
        Saving = "Сохраняем…",
        Cancel = "Отмена",
        Saved = "«{name}» — на вкладке ★{n}",
        Replaced = "«{name}» обновлена на вкладке ★{n}",
        Full = "Вкладка ★{n} заполнена.",
        Limit = "Плиток больше не поместится: уберите ненужные.",
        LineGone = "Строки уже нет в чеке.",
        SaveFailed = "Плитка не сохранена. Повторите.",
    };

    /// <summary>
    /// Carries the same properties and placeholder names as the Russian set, so Fill calls work the
    /// same in both languages.
    /// </summary>
    private static readonly PosQuickTileSaveTexts En = new()
    {
        Command = "To quick menu",
        CommandNoRight = "The quick menu is changed by a floor admin.",
        CommandNoLine = "Select a ticket line.",
        CommandWeight = "A by-weight item cannot be saved as a tile.",
        CommandFor = "Save “{name}” as a tile",
        Title = "Quick menu tile",
        Intro = "“{name}” with its options becomes a tile: one tap adds the line.",
        Label = "Quick menu tab",
        Name = "Name",
        NameLabel = "Tile name",
        NameHint = "Empty — the item's name.",
        TabLabel = "Tab",
        TabOption = "★{n} · {count}/{max}",
        Qty = "Qty",
        QtyLabel = "Quantity per tap",
        QtyHint = "A whole number from 1 to 99.",
        MarksNote = "Marking codes and serial numbers are not kept in the tile: they are entered on each sale.",
        Save = "Save",
        Saving = "Saving…",
        Cancel = "Cancel",
        Saved = "“{name}” is on tab ★{n}",
        Replaced = "“{name}” updated on tab ★{n}",
        Full = "Tab ★{n} is full.",
        Limit = "No room for more tiles: remove some first.",
        LineGone = "The line is no longer on the ticket.",
        SaveFailed = "The tile was not saved. Try again.",
    };
}
