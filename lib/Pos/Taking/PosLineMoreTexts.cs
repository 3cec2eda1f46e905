/*
 * Holds the labels for the line ⋯ menu in a Russian and an English set, built once and returned by
 * ForLocale. Any locale not starting with "en", null included, gets Russian.
 * PosLineMore.StateLabel and ActionLabel look keys up in States and Actions and show the raw key
 * when it is missing. The keys here must therefore match the status strings and label keys
 * PosLineMore produces.
 */
namespace Garvora.Pos.Taking;

/// <summary>Тексты меню ⋯ строки чека (русский; английский для "en").</summary>
public sealed record PosLineMoreTexts
{
    public string More { get; init; } = "";
    public string ItemInfo { get; init; } = "";
    public string PrepAhead { get; init; } = "";
    /// <summary>
    /// PrepAheadSent and PrepAheadHint go with the PrepAhead item, which PosLineMore.Items offers
    /// only for a saved line still waiting for its course.
    /// </summary>
    public string PrepAheadSent { get; init; } = "";
    public string PrepAheadHint { get; init; } = "";
    public string LineDiscountButton { get; init; } = "";
    public string LineDiscountTitle { get; init; } = "";
    public string RemoveLineDiscount { get; init; } = "";
    public string Note { get; init; } = "";
    public string SaveError { get; init; } = "";
    /// <summary>Состояния строки на кухне по ключу ("draft", "new", "cooking"…).</summary>
    public IReadOnlyDictionary<string, string> States { get; init; } = new Dictionary<string, string>();
    /// <summary>Шаги по ключу подписи ("toCooking"…).</summary>
    public IReadOnlyDictionary<string, string> Actions { get; init; } = new Dictionary<string, string>();

    public static PosLineMoreTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    /// <summary>
    /// "draft" is the status PosLineMore.Status gives a line with no kitchen status. "rejected" has
    /// a label, but no step from PosLineMore.Transitions leads to it.
    /// </summary>
    private static readonly PosLineMoreTexts Ru = new()
    {
        More = "Ещё",
        ItemInfo = "О товаре",
        PrepAhead = "Готовить заранее",
        PrepAheadSent = "Строка ушла на кухню",
        PrepAheadHint = "Кухня начнёт строку, не дожидаясь её курса",
        LineDiscountButton = "Скидка на позицию",
        LineDiscountTitle = "Скидка на позицию",
        RemoveLineDiscount = "Убрать скидку",
        Note = "Заметка",
        SaveError = "Не сохранено. Попробуйте ещё раз.",
        States = new Dictionary<string, string>
        {
            ["draft"] = "Не отправлено", ["new"] = "Новая", ["cooking"] = "Готовится", ["ready"] = "Готова",
            ["served"] = "Подана", ["cancelled"] = "Отменена", ["rejected"] = "Отклонена",
        },
        Actions = new Dictionary<string, string>
        {
            ["toCooking"] = "Готовится", ["toReady"] = "Готова", ["toServed"] = "Подана", ["toCancelled"] = "Отменить",
        },
    };

    /// <summary>
    /// The Actions keys toCooking, toReady, toServed and toCancelled match the four LabelKey values
    /// PosLineMore.Transitions can return. A key missing here would show as, for example, "toReady"
    /// on the button.
    /// </summary>
    private static readonly PosLineMoreTexts En = new()
    {
        More = "More",
        ItemInfo = "Item info",
        PrepAhead = "Prep ahead",
        PrepAheadSent = "The line went to the kitchen",
        PrepAheadHint = "The kitchen starts the line without waiting for its course",
        LineDiscountButton = "Item discount",
        LineDiscountTitle = "Discount on the item",
        RemoveLineDiscount = "Remove discount",
        Note = "Note",
        SaveError = "Not saved. Try again.",
        States = new Dictionary<string, string>
        {
            ["draft"] = "Not sent", ["new"] = "New", ["cooking"] = "Cooking", ["ready"] = "Ready",
            ["served"] = "Served", ["cancelled"] = "Cancelled", ["rejected"] = "Rejected",
        },
        Actions = new Dictionary<string, string>
        {
            ["toCooking"] = "Cooking", ["toReady"] = "Ready", ["toServed"] = "Served", ["toCancelled"] = "Cancel",
        },
    };
}
