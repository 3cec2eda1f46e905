/*
 * Holds the user-facing strings for the school payment screen in two immutable sets, Russian and
 * English, and hands one out by locale. ForLocale returns one of two shared static instances:
 * Russian for a Russian locale and English for any other. Strings with a brace placeholder such as
 * {amount}, {number}, {label}, {shown} or {count} are templates. Fill completes one placeholder
 * name per call, and the other strings are used as they stand.
 */
namespace Garvora.Pos.Service.School;

/// <summary>Тексты школьной оплаты по языку интерфейса; английский, когда язык не русский.</summary>
public sealed record PosSchoolPayTexts
{
    /// <summary>
    /// Every property is required, so the Ru and En initializers must each set it. A property added
    /// here without a value in both sets stops the build.
    /// </summary>
    public required string Title { get; init; }
    public required string MenuAction { get; init; }
    public required string SearchLabel { get; init; }
    public required string SearchLabelAny { get; init; }
    public required string SearchButton { get; init; }
    public required string SearchNumberOnly { get; init; }
    public required string NotFound { get; init; }
    public required string LookupFailed { get; init; }
    public required string FamiliesLabel { get; init; }
    /// <summary>
    /// Holds two placeholders, so it needs two Fill calls. For example, Fill(Fill(FamiliesMore,
    /// "shown", "20"), "count", "35") gives "20 of 35 shown; narrow the search" in English.
    /// </summary>
    public required string FamiliesMore { get; init; }
    /// <summary>
    /// {label} is inserted as given by Fill, with no trimming or escaping.
    /// </summary>
    public required string Family { get; init; }
    public required string OtherFamily { get; init; }
    /// <summary>
    /// BalanceCredit and BalanceDebt both take {amount}. The text carries no sign or currency of
    /// its own, so the amount string supplies whatever formatting it needs.
    /// </summary>
    public required string BalanceCredit { get; init; }
    public required string BalanceDebt { get; init; }
    /// <summary>
    /// {number} is the invoice number as text. Fill(MatchedPaid, "number", "1042") gives "Invoice
    /// 1042 is already paid". Fill matches the name ordinally, so "Number" would leave the template
    /// unchanged.
    /// </summary>
    public required string MatchedPaid { get; init; }
    public required string MatchedVoid { get; init; }
    public required string TabPay { get; init; }
    public required string TabRefund { get; init; }
    public required string InvoicesLabel { get; init; }
    /// <summary>
    /// InvoiceRow takes {number} and InvoiceRemaining takes {amount}; they are separate templates,
    /// each filled with its own Fill call.
    /// </summary>
    public required string InvoiceRow { get; init; }
    public required string InvoiceRemaining { get; init; }
    public required string Overdue { get; init; }
    public required string AdvanceOption { get; init; }
    public required string AdvanceOptionHint { get; init; }
    public required string AmountLabel { get; init; }
    public required string AmountInvalid { get; init; }
    /// <summary>
    /// {amount} is the part above the invoice, passed in already formatted; this record does no
    /// arithmetic.
    /// </summary>
    public required string OverpayNote { get; init; }
    public required string TenderLabel { get; init; }
    public required string PayCash { get; init; }
    public required string PayCard { get; init; }
    public required string PaySplit { get; init; }
    public required string SplitCashLabel { get; init; }
    /// <summary>
    /// SplitCardRest takes {amount}. The SplitInvalid wording states the split rule (cash above
    /// zero and below the whole amount), but nothing in this record checks it.
    /// </summary>
    public required string SplitCardRest { get; init; }
    public required string SplitInvalid { get; init; }
    public required string LiabilityHint { get; init; }
    public required string Saving { get; init; }
    /// <summary>
    /// ConfirmPay and ConfirmRefund take {amount}. Fill replaces every occurrence, so a template
    /// repeating {amount} would get the value in each place.
    /// </summary>
    public required string ConfirmPay { get; init; }
    public required string ConfirmRefund { get; init; }
    public required string Cancel { get; init; }
    public required string RefundEmpty { get; init; }
    public required string RefundPaymentsLabel { get; init; }
    /// <summary>
    /// RefundLeft and RefundExceeds both take {amount}.
    /// </summary>
    public required string RefundLeft { get; init; }
    public required string RefundExceeds { get; init; }
    public required string RefundMethodLabel { get; init; }
    public required string RefundCash { get; init; }
    public required string RefundCard { get; init; }
    public required string RefundCardHint { get; init; }
    public required string RefundReasonLabel { get; init; }
    public required string ChargedTitle { get; init; }
    public required string ChargedMessage { get; init; }
    public required string Retry { get; init; }
    public required string SaveFailed { get; init; }
    public required string NoTerminal { get; init; }
    public required string CardDeclined { get; init; }
    public required string Done { get; init; }
    public required string DonePaid { get; init; }
    public required string DoneRefunded { get; init; }
    /// <summary>
    /// DoneInvoice is the only Done string with a placeholder ({number}); the rest are fixed texts.
    /// </summary>
    public required string DoneInvoice { get; init; }
    public required string DoneAdvance { get; init; }
    public required string DoneQueued { get; init; }
    public required string DoneNoFiscal { get; init; }
    public required string DoneFiscalUnsupported { get; init; }
    public required string DoneNoRegistry { get; init; }
    public required string DoneMovementFailed { get; init; }

    /// <summary>
    /// Null becomes an empty string, which does not start with "ru", so it falls to English. The
    /// prefix test ignores case: "ru-RU" and "RU" give Ru, while "uk" or "en-GB" give En.
    /// </summary>
    public static PosSchoolPayTexts ForLocale(string? locale) => (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    /// <summary>Подставляет значение в {name}.</summary>
    public static string Fill(string template, string name, string value) => template.Replace("{" + name + "}", value, StringComparison.Ordinal);

    /// <summary>
    /// A single shared instance for the process. The record's properties are init-only, so its
    /// strings cannot change after this initializer; a variant would need a copy made with `with`.
    /// </summary>
    private static readonly PosSchoolPayTexts Ru = new()
    {
        Title = "Оплата за обучение",
        MenuAction = "Школа: оплата",
        SearchLabel = "Номер счёта",
        SearchLabelAny = "Номер счёта, фамилия или телефон",
        SearchButton = "Найти",
        SearchNumberOnly = "Поиск только по номеру счёта.",
        NotFound = "Ничего не найдено",
        LookupFailed = "Поиск не удался, повторите",
        FamiliesLabel = "Семьи",
        FamiliesMore = "Показано {shown} из {count} — уточните поиск",
        Family = "Семья: {label}",
        OtherFamily = "Другая семья",
        BalanceCredit = "аванс {amount}",
        BalanceDebt = "долг {amount}",
        MatchedPaid = "Счёт {number} уже оплачен",
        MatchedVoid = "Счёт {number} аннулирован",
        TabPay = "Оплата",
        TabRefund = "Возврат",
        InvoicesLabel = "Что оплачиваем",
        InvoiceRow = "Счёт {number}",
        InvoiceRemaining = "к оплате {amount}",
        Overdue = "просрочен",
        AdvanceOption = "Аванс",
        AdvanceOptionHint = "Пополнить баланс семьи",
        AmountLabel = "Сумма",
        AmountInvalid = "Укажите сумму больше нуля",
        OverpayNote = "Сверх счёта {amount} уйдёт в аванс",
        TenderLabel = "Способ",
        PayCash = "Наличные",
        PayCard = "Карта",
        PaySplit = "Наличные + карта",
        SplitCashLabel = "Наличными",
        SplitCardRest = "Картой {amount}",
        SplitInvalid = "Наличными — часть суммы: больше нуля и меньше всей суммы",
        LiabilityHint = "Деньги школы: не выручка кафе.",
        Saving = "Сохраняем…",
        ConfirmPay = "Принять {amount}",
        ConfirmRefund = "Вернуть {amount}",
        Cancel = "Отмена",
        RefundEmpty = "Оплат для возврата нет.",
        RefundPaymentsLabel = "Оплата",
        RefundLeft = "можно вернуть {amount}",
        RefundExceeds = "Не больше {amount}",
        RefundMethodLabel = "Как вернуть",
        RefundCash = "Наличными",
        RefundCard = "На карту",
        RefundCardHint = "Возврат на карту идёт через терминал.",
        RefundReasonLabel = "Причина",
        ChargedTitle = "Карта списана",
        ChargedMessage = "Оплата не записана — повторите запись",
        Retry = "Повторить",
        SaveFailed = "Не записано, повторите",
        NoTerminal = "Терминал не подключён",
        CardDeclined = "Карта не прошла",
        Done = "Готово",
        DonePaid = "Оплата принята",
        DoneRefunded = "Возврат проведён",
        DoneInvoice = "Счёт {number}",
        DoneAdvance = "Аванс",
        DoneQueued = "Облако не ответило — запись отправится при связи.",
        DoneNoFiscal = "Чек ККТ не пробит",
        DoneFiscalUnsupported = "Касса не пробивает чеки школьной оплаты",
        DoneNoRegistry = "Не попало в реестр чеков",
        DoneMovementFailed = "Наличные не записаны в смену",
    };

    /// <summary>
    /// The fallback set for every locale that does not start with "ru", including null and empty.
    /// </summary>
    private static readonly PosSchoolPayTexts En = new()
    {
        Title = "School payment",
        MenuAction = "School payment",
        SearchLabel = "Invoice number",
        SearchLabelAny = "Invoice number, surname or phone",
        SearchButton = "Find",
        SearchNumberOnly = "Search by invoice number only.",
        NotFound = "Nothing found",
        LookupFailed = "The search failed, try again",
        FamiliesLabel = "Families",
        FamiliesMore = "{shown} of {count} shown; narrow the search",
        Family = "Family: {label}",
        OtherFamily = "Other family",
        BalanceCredit = "credit {amount}",
        BalanceDebt = "owes {amount}",
        MatchedPaid = "Invoice {number} is already paid",
        MatchedVoid = "Invoice {number} is void",
        TabPay = "Pay",
        TabRefund = "Refund",
        InvoicesLabel = "What is paid",
        InvoiceRow = "Invoice {number}",
        InvoiceRemaining = "due {amount}",
        Overdue = "overdue",
        AdvanceOption = "Advance",
        AdvanceOptionHint = "Top up the family's balance",
        AmountLabel = "Amount",
        AmountInvalid = "Enter an amount above zero",
        OverpayNote = "{amount} over the invoice goes to the advance",
        TenderLabel = "Method",
        PayCash = "Cash",
        PayCard = "Card",
        PaySplit = "Cash + card",
        SplitCashLabel = "In cash",
        SplitCardRest = "By card {amount}",
        SplitInvalid = "The cash part must be above zero and below the amount",
        LiabilityHint = "School money, not café revenue.",
        Saving = "Saving…",
        ConfirmPay = "Take {amount}",
        ConfirmRefund = "Refund {amount}",
        Cancel = "Cancel",
        RefundEmpty = "No payments to refund.",
        RefundPaymentsLabel = "Payment",
        RefundLeft = "refundable {amount}",
        RefundExceeds = "At most {amount}",
        RefundMethodLabel = "Refund to",
        RefundCash = "Cash",
        RefundCard = "Card",
        RefundCardHint = "A card refund goes through the terminal.",
        RefundReasonLabel = "Reason",
        ChargedTitle = "The card was charged",
        ChargedMessage = "The payment wasn't recorded; retry recording it",
        Retry = "Retry",
        SaveFailed = "Not recorded, try again",
        NoTerminal = "No card terminal",
        CardDeclined = "The card was declined",
        Done = "Done",
        DonePaid = "Payment taken",
        DoneRefunded = "Refund done",
        DoneInvoice = "Invoice {number}",
        DoneAdvance = "Advance",
        DoneQueued = "The cloud didn't answer; it will be sent when online.",
        DoneNoFiscal = "No fiscal receipt printed",
        DoneFiscalUnsupported = "This till doesn't print fiscal receipts for school payments",
        DoneNoRegistry = "Not in the receipt registry",
        DoneMovementFailed = "The cash wasn't recorded in the shift",
    };
}
