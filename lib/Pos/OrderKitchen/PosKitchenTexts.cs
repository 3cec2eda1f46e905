/*
 * Holds the on-screen strings for the kitchen commands and the combo picker. ForLocale returns one
 * of two shared static instances: English for any locale starting with "en" in any case (for
 * example "en-GB" or "EN"), and Russian otherwise, including for null.
 */
namespace Garvora.Pos.OrderKitchen;

/// <summary>Тексты команд кухни и комбо на языке кассы (русский; английский для "en").</summary>
public sealed record PosKitchenTexts
{
    /// <summary>
    /// Every property defaults to an empty string, so a text missing from a locale instance shows
    /// as a blank label rather than failing.
    /// </summary>
    public string Rush { get; init; } = "";
    public string Reprint { get; init; } = "";
    public string ReprintNone { get; init; } = "";
    public string ReprintDone { get; init; } = "";
    public string ReprintFailed { get; init; } = "";
    public string Combo { get; init; } = "";
    public string ComboNoLine { get; init; } = "";
    public string ComboSent { get; init; } = "";
    public string ComboTitle { get; init; } = "";
    public string ComboRequired { get; init; } = "";
    public string ComboOptional { get; init; } = "";
    public string ComboNone { get; init; } = "";
    public string ComboSlotEmpty { get; init; } = "";
    public string ComboMissing { get; init; } = "";
    public string ComboSave { get; init; } = "";
    public string ComboAdd { get; init; } = "";
    public string Cancel { get; init; } = "";
    /// <summary>
    /// These four texts are named after the PosComboBlock members and give the reason shown for an
    /// item that cannot be picked.
    /// </summary>
    public string BlockMissing { get; init; } = "";
    public string BlockUnavailable { get; init; } = "";
    public string BlockRuAlcohol { get; init; } = "";
    public string BlockRuMarking { get; init; } = "";

    /// <summary>
    /// Comparing with true sends a null locale to the Russian branch instead of throwing.
    /// </summary>
    public static PosKitchenTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    /// <summary>
    /// Both instances are static and shared by every caller. Because the properties are init-only,
    /// a caller can change a text only on its own copy made with a with expression.
    /// </summary>
    private static readonly PosKitchenTexts Ru = new()
    {
        Rush = "Срочно",
        Reprint = "Повторить на кухню",
        ReprintNone = "Нет сохранённого заказа",
        ReprintDone = "Заказ повторён на кухню",
        ReprintFailed = "Не удалось повторить на кухню",
        Combo = "Состав комбо",
        ComboNoLine = "В чеке нет комбо",
        ComboSent = "Комбо уже на кухне — состав не меняется",
        ComboTitle = "Выбор",
        ComboRequired = "обязательно",
        ComboOptional = "по желанию",
        ComboNone = "Без",
        ComboSlotEmpty = "Сейчас выбрать нечего",
        ComboMissing = "Выберите позицию",
        ComboSave = "Сохранить",
        ComboAdd = "В чек",
        Cancel = "Отмена",
        BlockMissing = "нет в меню",
        BlockUnavailable = "в стопе",
        BlockRuAlcohol = "алкоголь в комбо не продаётся",
        BlockRuMarking = "маркированный товар — только отдельно",
    };

    /// <summary>
    /// This object mirrors the Russian one key for key. A new property must be given a value in
    /// both objects, or one language will show an empty string.
    /// </summary>
    private static readonly PosKitchenTexts En = new()
    {
        Rush = "Rush",
        Reprint = "Send to kitchen again",
        ReprintNone = "No saved order",
        ReprintDone = "Sent to the kitchen again",
        ReprintFailed = "Could not send to the kitchen again",
        Combo = "Combo choices",
        ComboNoLine = "No combo in the ticket",
        ComboSent = "The combo is at the kitchen — its choices stay",
        ComboTitle = "Choice",
        ComboRequired = "required",
        ComboOptional = "optional",
        ComboNone = "None",
        ComboSlotEmpty = "Nothing to choose now",
        ComboMissing = "Choose an item",
        ComboSave = "Save",
        ComboAdd = "Add",
        Cancel = "Cancel",
        BlockMissing = "not on the menu",
        BlockUnavailable = "stopped",
        BlockRuAlcohol = "alcohol is not sold in a combo",
        BlockRuMarking = "marked goods are sold on their own",
    };
}
