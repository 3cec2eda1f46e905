/*
 * Holds every interface string of the payment-method change in two fixed instances, Russian and
 * English. ForLocale picks one by the interface language, and callers read its properties
 * directly. The static Fill replaces a named placeholder such as {done}, {total}, {error} or
 * {days}, which some texts and refusal templates carry and callers must fill themselves. Method
 * codes and refusal codes turn into text through private dictionaries, and unknown codes fall back
 * to the raw method code or to null.
 */
namespace Garvora.Pos.Money.PaymentAdjust;

/// <summary>Тексты смены способа оплаты по языку интерфейса; английский, когда язык не русский.</summary>
public sealed record PosPaymentAdjustTexts
{
    /// <summary>
    /// Every text defaults to an empty string, so an instance built outside this type with new()
    /// shows blank labels instead of failing.
    /// </summary>
    public string Title { get; init; } = "";
    public string CommandHint { get; init; } = "";
    public string Intro { get; init; } = "";
    public string From { get; init; } = "";
    public string To { get; init; } = "";
    public string Amount { get; init; } = "";
    public string Reason { get; init; } = "";
    public string ReasonOther { get; init; } = "";
    public string ReasonText { get; init; } = "";
    public string LeftToPay { get; init; } = "";
    public string History { get; init; } = "";
    public string PinNote { get; init; } = "";
    public string ToCashMarked { get; init; } = "";
    public string Apply { get; init; } = "";
    public string Cancel { get; init; } = "";
    public string Close { get; init; } = "";
    public string Loading { get; init; } = "";
    public string LoadError { get; init; } = "";
    public string Done { get; init; } = "";
    public string NotApplied { get; init; } = "";
    /// <summary>Название служебной строки чека коррекции.</summary>
    public string ServiceLine { get; init; } = "";
    /// <summary>
    /// In both instances this holds the same wording as the "feature.off" entry in Refusals, so
    /// either path shows the same message.
    /// </summary>
    public string RefusalFeatureOff { get; init; } = "";
    public string RefusalAdjustOffline { get; init; } = "";
    public string RefusalAdjustAmount { get; init; } = "";
    public string RuChecking { get; init; } = "";
    /// <summary>
    /// Matches an AdjustKktProbe with Reachable false, which ProbeAsync returns whenever the status
    /// command is not answered with Ok.
    /// </summary>
    public string RuUnreachable { get; init; } = "";
    /// <summary>
    /// Matches the "ffd_unknown" note that ProbeAsync sets when the register's status reply has no
    /// "ffd" value; the probe still counts as reachable.
    /// </summary>
    public string RuFfdUnknown { get; init; } = "";
    public string RuPairNote { get; init; } = "";
    /// <summary>
    /// RuEmpty, RuMethod and RuMismatch describe the three cases where BuildPair refuses a pair: no
    /// items or a total of zero or less, a tender method other than cash or card, and tenders
    /// before or after that don't sum to the total.
    /// </summary>
    public string RuEmpty { get; init; } = "";
    public string RuMethod { get; init; } = "";
    public string RuMismatch { get; init; } = "";
    /// <summary>«{error}».</summary>
    public string RuFailed { get; init; } = "";
    public string RuDone { get; init; } = "";
    /// <summary>
    /// PaymentAdjustDebtView.StateText shows this when at least one document, but fewer than all of
    /// the pair's documents, is recorded in DocsDone.
    /// </summary>
    public string RuFirstDone { get; init; } = "";
    /// <summary>
    /// StateText falls through to this once DocsDone holds as many entries as the pair has
    /// documents, meaning only the cloud record is still outstanding.
    /// </summary>
    public string RuUnconfirmed { get; init; } = "";
    public string RuResumeTitle { get; init; } = "";
    public string RuResumeHint { get; init; } = "";
    public string RuResume { get; init; } = "";
    /// <summary>«{done}», «{total}».</summary>
    public string DebtDocs { get; init; } = "";
    /// <summary>
    /// StateText shows this when DocsDone is empty, whatever the pair holds.
    /// </summary>
    public string DebtNothingDone { get; init; } = "";
    /// <summary>
    /// These are private with init, so only Ru and En can fill them; any other instance keeps empty
    /// dictionaries, so MethodLabel echoes the code and RefusalText returns null.
    /// </summary>
    private IReadOnlyDictionary<string, string> Methods { get; init; } = new Dictionary<string, string>();
    private IReadOnlyDictionary<string, string> Refusals { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// The lookup is case-sensitive, so in Ru "card" gives "Карта" while "Card" comes back
    /// unchanged as "Card".
    /// </summary>
    public string MethodLabel(string method) => Methods.TryGetValue(method, out var s) ? s : method;

    /// <summary>Текст отказа по коду; неизвестный код (или null) — null.</summary>
    public string? RefusalText(string? code) => code is null ? null : Refusals.GetValueOrDefault(code);

    /// <summary>
    /// Replaces every occurrence of {name}; if the placeholder is absent the template is returned
    /// as is. DebtDocs runs it twice: "Чеков пробито: {done} из {total}" with done=1 and then
    /// total=2 becomes "Чеков пробито: 1 из 2".
    /// </summary>
    public static string Fill(string template, string name, string value) => template.Replace("{" + name + "}", value);

    /// <summary>
    /// The test is a case-insensitive prefix match, so "ru-RU" and "RU" give Ru, while null, "" or
    /// "en-US" give En.
    /// </summary>
    public static PosPaymentAdjustTexts ForLocale(string? locale) => (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    /// <summary>
    /// Ru and En define the same two method codes and the same eight refusal codes. The
    /// "adjust.window" template still contains {days}, which callers must fill.
    /// </summary>
    private static readonly PosPaymentAdjustTexts Ru = new()
    {
        Title = "Сменить способ оплаты", CommandHint = "Перенести оплату чека с одного способа на другой (например, карта → наличные).",
        Intro = "Способ оплаты проведённого чека меняется без возврата блюд.", From = "С какого способа", To = "На какой способ",
        Amount = "Сумма", Reason = "Причина", ReasonOther = "Другое", ReasonText = "Опишите причину", LeftToPay = "Оплачено после смены",
        History = "Способ уже менялся", PinNote = "Понадобится PIN старшего.", ToCashMarked = "Оплата картой отменена на терминале",
        Apply = "Сменить", Cancel = "Отмена", Close = "Закрыть", Loading = "Загружаю заказ…", LoadError = "Заказ не загрузился.",
        Done = "Способ оплаты изменён.", NotApplied = "Способ оплаты не изменён.", ServiceLine = "Оплата по чеку от",
        RefusalFeatureOff = "Смена способа оплаты у точки выключена.", RefusalAdjustOffline = "Нет связи с облаком.",
        RefusalAdjustAmount = "В чеке нечего переносить.", RuChecking = "Проверяю ККТ…", RuUnreachable = "ККТ не отвечает.",
        RuFfdUnknown = "Версия ФФД ККТ неизвестна: чек коррекции может не пройти.",
        RuPairNote = "ККТ пробьёт два чека: возврат прихода и новый приход с другим способом оплаты.",
        RuEmpty = "По чеку нет данных для чеков коррекции.", RuMethod = "Способ оплаты чека нельзя провести через ККТ.",
        RuMismatch = "Оплаты чека не сходятся с его суммой.", RuFailed = "Чек коррекции не пробит: {error}",
        RuDone = "Способ оплаты изменён, чеки коррекции пробиты.", RuFirstDone = "Пробит только возврат прихода — нужен новый приход.",
        RuUnconfirmed = "Чеки пробиты, облако смену не подтвердило.", RuResumeTitle = "Недоведённые смены способа оплаты",
        RuResumeHint = "Повтор продолжит с того же места и ничего не пробьёт дважды.", RuResume = "Довести",
        DebtDocs = "Чеков пробито: {done} из {total}", DebtNothingDone = "Чеки ещё не пробиты.",
        Methods = new Dictionary<string, string> { ["cash"] = "Наличные", ["card"] = "Карта" },
        Refusals = new Dictionary<string, string>
        {
            ["feature.off"] = "Смена способа оплаты у точки выключена.",
            ["feature.country"] = "Смена способа оплаты недоступна в этой стране.",
            ["adjust.reason"] = "Укажите причину.",
            ["adjust.method"] = "Выберите другой способ оплаты.",
            ["adjust.amount"] = "Сумма больше нуля и не больше оплаченной этим способом.",
            ["adjust.window"] = "Способ оплаты можно менять только {days} дн. после оплаты.",
            ["adjust.kkt_shift_closed"] = "Смена ККТ закрыта: откройте её.",
            ["adjust.no_correction"] = "ККТ не умеет чеки коррекции.",
        },
    };

    /// <summary>
    /// This instance serves every locale that does not start with "ru". The Ru… texts are filled in
    /// here as well, so an English interface shows them in English.
    /// </summary>
    private static readonly PosPaymentAdjustTexts En = new()
    {
        Title = "Change payment method", CommandHint = "Move a receipt's payment from one method to another (e.g. card → cash).",
        Intro = "The payment method of a closed receipt changes without a refund.", From = "From method", To = "To method",
        Amount = "Amount", Reason = "Reason", ReasonOther = "Other", ReasonText = "Describe the reason", LeftToPay = "Paid after the change",
        History = "Method already changed", PinNote = "A manager's PIN will be needed.", ToCashMarked = "The card payment was voided on the terminal",
        Apply = "Change", Cancel = "Cancel", Close = "Close", Loading = "Loading the order…", LoadError = "The order didn't load.",
        Done = "The payment method was changed.", NotApplied = "The payment method was not changed.", ServiceLine = "Payment for the receipt of",
        RefusalFeatureOff = "Changing the payment method is off for this location.", RefusalAdjustOffline = "No connection to the cloud.",
        RefusalAdjustAmount = "There is nothing on the receipt to move.", RuChecking = "Checking the register…", RuUnreachable = "The register isn't responding.",
        RuFfdUnknown = "The register's FFD version is unknown: the correction receipt may fail.",
        RuPairNote = "The register prints two receipts: a sale return and a new sale with the other method.",
        RuEmpty = "The receipt has no data for correction receipts.", RuMethod = "The receipt's method can't go through the register.",
        RuMismatch = "The receipt's payments don't add up to its total.", RuFailed = "The correction receipt failed: {error}",
        RuDone = "The payment method was changed; correction receipts printed.", RuFirstDone = "Only the sale return printed — a new sale is needed.",
        RuUnconfirmed = "Receipts printed; the cloud didn't confirm the change.", RuResumeTitle = "Unfinished payment method changes",
        RuResumeHint = "Resuming continues from the same step and prints nothing twice.", RuResume = "Finish",
        DebtDocs = "Receipts printed: {done} of {total}", DebtNothingDone = "No receipts printed yet.",
        Methods = new Dictionary<string, string> { ["cash"] = "Cash", ["card"] = "Card" },
        Refusals = new Dictionary<string, string>
        {
            ["feature.off"] = "Changing the payment method is off for this location.",
            ["feature.country"] = "Changing the payment method isn't available in this country.",
            ["adjust.reason"] = "Give a reason.",
            ["adjust.method"] = "Choose another payment method.",
            ["adjust.amount"] = "The amount must be above zero and no more than paid by this method.",
            ["adjust.window"] = "The payment method can only be changed within {days} days of payment.",
            ["adjust.kkt_shift_closed"] = "The register's shift is closed: open it.",
            ["adjust.no_correction"] = "The register can't print correction receipts.",
        },
    };
}
