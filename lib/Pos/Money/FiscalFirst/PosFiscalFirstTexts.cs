/*
 * Supplies the cashier-facing wording, in Russian or English, for an order whose fiscal receipt is
 * already on the register but whose payment is not recorded. ForLocale picks one of two fixed
 * instances. Callers take templates from that instance and pass them, with their values, to Fill,
 * which substitutes the {name} placeholders. A locale starting with "ru", in any case, gets
 * Russian. Null, empty or any other locale gets English.
 */
namespace Garvora.Pos.Money.FiscalFirst;

/// <summary>Тексты недоведённой fiscal-first оплаты (чек пробит, оплата не записана); английский, когда язык не русский.</summary>
public sealed record PosFiscalFirstTexts
{
    public string BarTitle { get; init; } = "";
    /// <summary>«{method}», «{amount}».</summary>
    public string BarDesc { get; init; } = "";
    /// <summary>
    /// MethodCard and MethodCash are phrases such as "by card" and "in cash" that read inside other
    /// sentences, namely the {method} of BarDesc and the {from} and {to} of OtherAsk, rather than
    /// standalone labels.
    /// </summary>
    public string MethodCard { get; init; } = "";
    public string MethodCash { get; init; } = "";
    public string RetryTerminal { get; init; } = "";
    public string Confirm { get; init; } = "";
    public string ConfirmHint { get; init; } = "";
    public string OtherMethod { get; init; } = "";
    /// <summary>«{no}», «{amount}», «{from}», «{to}».</summary>
    public string OtherAsk { get; init; } = "";
    public string Refund { get; init; } = "";
    /// <summary>«{amount}».</summary>
    public string RefundAsk { get; init; } = "";
    /// <summary>«{amount}».</summary>
    public string CardRefund { get; init; } = "";
    public string Cancel { get; init; } = "";
    /// <summary>«{n}» — сколько заказов ждут.</summary>
    public string Checklist { get; init; } = "";
    public string Badge { get; init; } = "";
    public string Command { get; init; } = "";
    public string CommandHint { get; init; } = "";
    public string NothingAwaiting { get; init; } = "";

    /// <summary>
    /// Applies the pairs in order, each replacing every ordinal occurrence of {Name} in the running
    /// result. A placeholder with no pair stays in the text, and a pair with no placeholder changes
    /// nothing. Later pairs see earlier substitutions, so a value that itself contains {x} can be
    /// replaced again. Example: Fill of the English BarDesc with ("amount", "500") and ("method",
    /// MethodCard) gives "The 500 receipt (by card) is already on the register. Finish the
    /// payment."
    /// </summary>
    public static string Fill(string template, params (string Name, string Value)[] values) =>
        values.Aggregate(template, (s, v) => s.Replace("{" + v.Name + "}", v.Value, StringComparison.Ordinal));

    public static PosFiscalFirstTexts ForLocale(string? locale) => (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    private static readonly PosFiscalFirstTexts Ru = new()
    {
        BarTitle = "Чек пробит, оплата не записана", BarDesc = "Чек на {amount} ({method}) уже на ККТ. Доведите оплату.",
        MethodCard = "картой", MethodCash = "наличными", RetryTerminal = "Провести карту ещё раз", Confirm = "Деньги получены",
        ConfirmHint = "Нажмите, если гость уже заплатил: оплата запишется на заказ по пробитому чеку.",
        OtherMethod = "Другим способом", OtherAsk = "Чек № {no} на {amount} пробит как оплата {from}. Записать оплату {to}?",
        Refund = "Вернуть чек", RefundAsk = "Пробить чек возврата на {amount}? Заказ останется неоплаченным.", Cancel = "Отмена",
        CardRefund = "Чек возврата пробит, а карта списана: верните {amount} на карту на терминале.",
        Checklist = "Оплаты по пробитым чекам не доведены: {n}", Badge = "чек пробит", Command = "Подтвердить получение",
        CommandHint = "Чек пробит, оплата не записана: доведите её на листе оплаты.", NothingAwaiting = "У заказа нет недоведённой оплаты.",
    };

    private static readonly PosFiscalFirstTexts En = new()
    {
        BarTitle = "Receipt printed, payment not recorded", BarDesc = "The {amount} receipt ({method}) is already on the register. Finish the payment.",
        MethodCard = "by card", MethodCash = "in cash", RetryTerminal = "Charge the card again", Confirm = "Money received",
        ConfirmHint = "Tap if the guest has already paid: the payment is recorded on the order against the printed receipt.",
        OtherMethod = "Another method", OtherAsk = "Receipt No. {no} for {amount} was printed as paid {from}. Record the payment {to}?",
        Refund = "Refund the receipt", RefundAsk = "Print a refund receipt for {amount}? The order stays unpaid.", Cancel = "Cancel",
        CardRefund = "The refund receipt is printed but the card was charged: refund {amount} to the card on the terminal.",
        Checklist = "Payments on printed receipts not finished: {n}", Badge = "receipt printed", Command = "Confirm received",
        CommandHint = "The receipt is printed but the payment isn't recorded: finish it on the payment sheet.", NothingAwaiting = "The order has no unfinished payment.",
    };
}
