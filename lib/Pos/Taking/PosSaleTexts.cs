/*
 * Holds the discount and quantity texts of the sale screen as one init-only record per language,
 * picked by ForLocale and shared across calls. Callers fill the slotted texts themselves, except
 * the line-discount title, which stays private and is reachable only through LineItemDetailTitle.
 * ReasonLabel turns reason codes into labels and falls back to the code itself.
 */
namespace Garvora.Pos.Taking;

/// <summary>Тексты скидок и количества в чеке (русский; английский для "en"). Подстановки: {n}, {max}, {value}, {name}.</summary>
public sealed record PosSaleTexts
{
    /// <summary>
    /// Every text defaults to an empty string, so an instance made with new() and no initializer
    /// shows blanks rather than null.
    /// </summary>
    public string Discount { get; init; } = "";
    public string DiscountTitle { get; init; } = "";
    public string DiscountPercent { get; init; } = "";
    public string DiscountAmount { get; init; } = "";
    public string DiscountByPercent { get; init; } = "";
    public string DiscountByAmount { get; init; } = "";
    public string DiscountLeaves { get; init; } = "";
    /// <summary>
    /// Carries the {max} slot; the other slotted texts are DiscountLeaves and QtyArmed with {n},
    /// and LineQtyTitle and LineTitle with {name}.
    /// </summary>
    public string DiscountOverLimit { get; init; } = "";
    public string DiscountNeedsReason { get; init; } = "";
    public string DiscountReason { get; init; } = "";
    public string DiscountReasonLabel { get; init; } = "";
    public string DiscountValueLabel { get; init; } = "";
    /// <summary>
    /// DiscountLine and DiscountOrderLine both carry the {value} slot.
    /// </summary>
    public string DiscountLine { get; init; } = "";
    public string DiscountOrderLine { get; init; } = "";
    public string DiscountApply { get; init; } = "";
    public string ClearDiscount { get; init; } = "";
    public string RemoveDiscount { get; init; } = "";
    public string ApplyLabel { get; init; } = "";
    public string Cancel { get; init; } = "";
    public string Done { get; init; } = "";
    public string Reason { get; init; } = "";
    public string Qty { get; init; } = "";
    public string QtyArmed { get; init; } = "";
    public string QtyTitle { get; init; } = "";
    public string QtyBody { get; init; } = "";
    public string QtyCustom { get; init; } = "";
    public string QtyApply { get; init; } = "";
    /// <summary>
    /// Returned by PosQtyMultiplier.Refusal when Parse gave null; its wording matches Parse's
    /// accepted range of 2 to 99.
    /// </summary>
    public string QtyRange { get; init; } = "";
    public string LineQtyTitle { get; init; } = "";
    /// <summary>
    /// Returned by PosQtyMultiplier.LineRefusal; its wording matches ParseLine's accepted range of
    /// 1 to 999.
    /// </summary>
    public string LineQtyRange { get; init; } = "";
    /// <summary>
    /// Private init: only the Ru and En initializers inside this record can set it, and outside
    /// code reads it only through LineItemDetailTitle.
    /// </summary>
    private string LineTitle { get; init; } = "";

    /// <summary>Причины скидки по коду.</summary>
    public IReadOnlyDictionary<string, string> ReasonLabels { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// Unknown codes show as themselves, e.g. ReasonLabel("vip") returns "vip"; both sets know the
    /// same six codes.
    /// </summary>
    public string ReasonLabel(string code) => ReasonLabels.GetValueOrDefault(code, code);

    /// <summary>«Скидка на строку: {name}».</summary>
    public string LineItemDetailTitle(string name) => LineTitle.Replace("{name}", name, StringComparison.Ordinal);

    /// <summary>
    /// Null and any locale not starting with "en" (case-insensitive) get Russian, so "en-US" is
    /// English and "de" is Russian; the same instance comes back on every call.
    /// </summary>
    public static PosSaleTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    /// <summary>
    /// Ru and En keep the same reason keys; a key present in only one set would show its raw code
    /// in the other language.
    /// </summary>
    private static readonly PosSaleTexts Ru = new()
    {
        Discount = "Скидка", DiscountTitle = "Скидка на чек", DiscountPercent = "Процент", DiscountAmount = "Сумма",
        DiscountByPercent = "В процентах", DiscountByAmount = "Суммой", DiscountLeaves = "к оплате {n}",
        DiscountOverLimit = "Больше {max} — нужно одобрение старшего.", DiscountNeedsReason = "Для скидки суммой укажите причину.",
        DiscountReason = "Причина", DiscountReasonLabel = "Причина скидки", DiscountValueLabel = "Размер скидки",
        DiscountLine = "Скидка: {value}", DiscountOrderLine = "Скидка на заказ: {value}", DiscountApply = "Применить",
        ClearDiscount = "Убрать скидку", RemoveDiscount = "Убрать скидку", ApplyLabel = "Применить", Cancel = "Отмена",
        Done = "Готово", Reason = "Причина", Qty = "Количество ×", QtyArmed = "×{n} на следующую позицию",
        QtyTitle = "Количество для следующей позиции", QtyBody = "Следующая добавленная позиция придёт сразу в этом количестве.",
        QtyCustom = "Своё количество", QtyApply = "Взвести", QtyRange = "От 2 до 99", LineQtyTitle = "Количество: {name}",
        LineQtyRange = "От 1 до 999", LineTitle = "Скидка на строку: {name}",
        ReasonLabels = new Dictionary<string, string>
        {
            ["regular"] = "Постоянный гость", ["complaint"] = "Жалоба гостя", ["promo"] = "Акция", ["staff"] = "Сотрудник",
            ["other"] = "Другое", ["reasonComplimentary"] = "Комплимент",
        },
    };

    /// <summary>
    /// ClearDiscount and RemoveDiscount carry the same wording here, as they do in Ru.
    /// </summary>
    private static readonly PosSaleTexts En = new()
    {
        Discount = "Discount", DiscountTitle = "Check discount", DiscountPercent = "Percent", DiscountAmount = "Amount",
        DiscountByPercent = "By percent", DiscountByAmount = "By amount", DiscountLeaves = "to pay {n}",
        DiscountOverLimit = "Above {max} needs a manager's approval.", DiscountNeedsReason = "Give a reason for an amount discount.",
        DiscountReason = "Reason", DiscountReasonLabel = "Discount reason", DiscountValueLabel = "Discount size",
        DiscountLine = "Discount: {value}", DiscountOrderLine = "Order discount: {value}", DiscountApply = "Apply",
        ClearDiscount = "Remove discount", RemoveDiscount = "Remove discount", ApplyLabel = "Apply", Cancel = "Cancel",
        Done = "Done", Reason = "Reason", Qty = "Quantity ×", QtyArmed = "×{n} for the next item",
        QtyTitle = "Quantity for the next item", QtyBody = "The next item added comes in this quantity.",
        QtyCustom = "Own quantity", QtyApply = "Arm", QtyRange = "From 2 to 99", LineQtyTitle = "Quantity: {name}",
        LineQtyRange = "From 1 to 999", LineTitle = "Line discount: {name}",
        ReasonLabels = new Dictionary<string, string>
        {
            ["regular"] = "Regular guest", ["complaint"] = "Guest complaint", ["promo"] = "Promotion", ["staff"] = "Staff",
            ["other"] = "Other", ["reasonComplimentary"] = "Complimentary",
        },
    };
}
