/*
 * Holds the screen strings for choosing a line's SKU variant in one of two fixed languages, and
 * Fill puts a value into a template's named placeholder.
 */
namespace Garvora.Pos.Catalog;

/// <summary>Тексты выбора SKU (русский; английский для "en"). Подстановки — {имя}.</summary>
public sealed record PosSkuPickTexts
{
    /// <summary>
    /// Each property defaults to empty, and ForLocale fills all twelve in both languages.
    /// </summary>
    public string Command { get; init; } = "";
    public string CommandLocked { get; init; } = "";
    public string CommandNoMatrix { get; init; } = "";
    public string TitleChange { get; init; } = "";
    public string IntroChange { get; init; } = "";
    public string Current { get; init; } = "";
    public string Chip { get; init; } = "";
    public string NoVariants { get; init; } = "";
    public string Cancel { get; init; } = "";
    /// <summary>{name}</summary>
    public string Changed { get; init; } = "";
    public string LineNotEditable { get; init; } = "";
    public string LoadFailed { get; init; } = "";

    /// <summary>
    /// Replaces every exact, case-sensitive "{name}" occurrence and leaves other placeholders
    /// alone, so Fill("Changed: {name}", "name", "L") gives "Changed: L".
    /// </summary>
    public static string Fill(string template, string name, string value) =>
        template.Replace("{" + name + "}", value, StringComparison.Ordinal);

    /// <summary>
    /// A locale starting with "en" in any case, such as "en-GB" or "EN", gets English; null, empty
    /// or any other locale gets Russian.
    /// </summary>
    public static PosSkuPickTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true
            ? new()
            {
                Command = "Size / colour", CommandLocked = "This line can no longer change", CommandNoMatrix = "The item has no sizes or colours",
                TitleChange = "Choose a variant", IntroChange = "Tap a variant or scan its code.", Current = "now",
                Chip = "Variant", NoVariants = "No variants for sale", Cancel = "Cancel", Changed = "Changed: {name}",
                LineNotEditable = "Only a new line can change its variant", LoadFailed = "Variants could not be loaded",
            }
            : new()
            {
                Command = "Размер / цвет", CommandLocked = "Эту строку уже не изменить", CommandNoMatrix = "У товара нет размеров и цветов",
                TitleChange = "Выберите вариант", IntroChange = "Нажмите вариант или отсканируйте его код.", Current = "сейчас",
                Chip = "Вариант", NoVariants = "Нет вариантов в продаже", Cancel = "Отмена", Changed = "Изменено: {name}",
                LineNotEditable = "Вариант меняется только у новой строки", LoadFailed = "Варианты не загрузились",
            };
}
