/*
 * Holds the cashier-facing layaway strings in two fixed sets, Russian and English, and picks one
 * by locale prefix. Callers get a shared instance from ForLocale and read its properties directly.
 * Templated properties such as CreatedToast carry named placeholders and go through Fill once per
 * placeholder. The validation and due-date helpers in PosLayaways map their results onto these
 * properties.
 */
namespace Garvora.Pos.Money.Layaway;

/// <summary>Тексты отложенных заказов по языку интерфейса; английский, когда язык не русский.</summary>
public sealed record PosLayawayTexts
{
    /// <summary>
    /// Every property defaults to an empty string. A set that leaves one out therefore shows blank
    /// text instead of null, and Fill on it returns an empty string.
    /// </summary>
    public string Command { get; init; } = "";
    public string TitleNew { get; init; } = "";
    public string TitleManage { get; init; } = "";
    public string TitleList { get; init; } = "";
    public string TabTicket { get; init; } = "";
    public string TabList { get; init; } = "";
    public string ListEmpty { get; init; } = "";
    public string ListOpen { get; init; } = "";
    public string Intro { get; init; } = "";
    public string Total { get; init; } = "";
    public string Paid { get; init; } = "";
    public string Remaining { get; init; } = "";
    public string CustomerName { get; init; } = "";
    public string CustomerPhone { get; init; } = "";
    /// <summary>
    /// The label spells the only accepted form: PosLayaways parses the date exactly as yyyy-MM-dd
    /// with invariant culture. Anything else gives BadUntil, which is shown as ErrUntil.
    /// </summary>
    public string Until { get; init; } = "";
    public string UntilHint { get; init; } = "";
    public string Deposit { get; init; } = "";
    /// <summary>
    /// States the bound that ValidateDraft enforces through ValidatePayment: zero or less gives
    /// BadDeposit, and more than the total gives DepositTooBig. A deposit equal to the total
    /// passes.
    /// </summary>
    public string DepositHint { get; init; } = "";
    public string Method { get; init; } = "";
    public string MethodCash { get; init; } = "";
    public string MethodCard { get; init; } = "";
    public string Cash { get; init; } = "";
    public string Card { get; init; } = "";
    public string Note { get; init; } = "";
    public string Create { get; init; } = "";
    public string Close { get; init; } = "";
    public string Checkout { get; init; } = "";
    public string Payments { get; init; } = "";
    public string RefundedMark { get; init; } = "";
    public string PayAmount { get; init; } = "";
    public string PayMore { get; init; } = "";
    public string PayConfirm { get; init; } = "";
    public string PayMoreHint { get; init; } = "";
    public string ChangeUntil { get; init; } = "";
    public string SaveUntil { get; init; } = "";
    public string CancelReason { get; init; } = "";
    public string Cancel { get; init; } = "";
    /// <summary>«{amount}».</summary>
    public string CancelConfirm { get; init; } = "";
    public string CancelOk { get; init; } = "";
    public string CancelGuard { get; init; } = "";
    /// <summary>«{name}», «{date}».</summary>
    public string CreatedToast { get; init; } = "";
    /// <summary>«{amount}».</summary>
    public string PaidToast { get; init; } = "";
    /// <summary>«{date}».</summary>
    public string UntilToast { get; init; } = "";
    /// <summary>«{amount}».</summary>
    public string CancelledToast { get; init; } = "";
    /// <summary>«{amount}».</summary>
    public string CardRefundHint { get; init; } = "";
    /// <summary>
    /// These four are named after the flag and the three counters of LayawayCancelDone.
    /// </summary>
    public string FiscalUnsupported { get; init; } = "";
    public string FiscalFailed { get; init; } = "";
    public string RegistryMissing { get; init; } = "";
    public string MovementFailed { get; init; } = "";
    public string HintPartials { get; init; } = "";
    public string HintRuNoPrepay { get; init; } = "";
    /// <summary>
    /// PosLayaways.HoldText returns this for any hold value other than null or "held", so an
    /// unrecognised status still shows the warning.
    /// </summary>
    public string HoldNotConfirmed { get; init; } = "";
    /// <summary>
    /// PosLayaways.DueText chooses among Overdue, DueToday and DaysLeft from the whole days between
    /// today and the due date. A negative count gives Overdue and zero gives DueToday, and both are
    /// flagged as danger. A due date three days ahead fills DaysLeft with n = 3, giving "3 days
    /// left".
    /// </summary>
    public string Overdue { get; init; } = "";
    public string DueToday { get; init; } = "";
    /// <summary>«{n}».</summary>
    public string DaysLeft { get; init; } = "";
    /// <summary>
    /// PosLayaways.ErrorText maps NoName, BadUntil, UntilPast, BadDeposit and DepositTooBig to
    /// ErrName, ErrUntil, ErrUntilPast, ErrDeposit and ErrDepositTooBig. LayawayError.None maps to
    /// an empty string.
    /// </summary>
    public string ErrSave { get; init; } = "";
    public string ErrShift { get; init; } = "";
    public string ErrName { get; init; } = "";
    public string ErrUntil { get; init; } = "";
    public string ErrUntilPast { get; init; } = "";
    public string ErrDeposit { get; init; } = "";
    public string ErrDepositTooBig { get; init; } = "";

    /// <summary>
    /// Replaces every occurrence of {name} with value by ordinal match, and a missing placeholder
    /// leaves the template unchanged. Fill(CreatedToast, "name", "X") still contains {date}, which
    /// needs a second call. Fill on the English DaysLeft with "n" and "3" gives "3 days left".
    /// </summary>
    public static string Fill(string template, string name, string value) => template.Replace("{" + name + "}", value);

    /// <summary>
    /// A null locale becomes empty and falls to English. Any locale beginning with "ru" in any
    /// case, such as "ru-RU" or "RU", gets Russian. Every call returns one of the same two shared
    /// instances, and their init-only properties cannot be changed after construction.
    /// </summary>
    public static PosLayawayTexts ForLocale(string? locale) => (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    /// <summary>
    /// Russian set, returned for any ru-prefixed locale; it assigns every property. Placeholder
    /// names inside its templates must stay exactly as in the English set, because Fill matches
    /// them literally and a renamed one would stay in the text.
    /// </summary>
    private static readonly PosLayawayTexts Ru = new()
    {
        Command = "Отложить", TitleNew = "Отложить заказ", TitleManage = "Отложенный заказ", TitleList = "Отложенные заказы",
        TabTicket = "Текущий", TabList = "Отложенные", ListEmpty = "Отложенных заказов нет.", ListOpen = "Открыть",
        Intro = "Товар откладывается для гостя под взнос; остаток гость вносит до срока.", Total = "Сумма", Paid = "Внесено",
        Remaining = "Осталось", CustomerName = "Имя гостя", CustomerPhone = "Телефон", Until = "До (ГГГГ-ММ-ДД)",
        UntilHint = "После срока заказ можно отменить и вернуть взносы.", Deposit = "Первый взнос", DepositHint = "Больше нуля и не больше суммы.",
        Method = "Способ", MethodCash = "Наличные", MethodCard = "Карта", Cash = "Наличные", Card = "Карта", Note = "Заметка",
        Create = "Отложить", Close = "Закрыть", Checkout = "К оплате", Payments = "Взносы", RefundedMark = "возвращён",
        PayAmount = "Сумма взноса", PayMore = "Внести ещё", PayConfirm = "Внести", PayMoreHint = "Последний взнос закрывает заказ.",
        ChangeUntil = "Новый срок", SaveUntil = "Сохранить срок", CancelReason = "Причина отмены", Cancel = "Отменить отложенный",
        CancelConfirm = "Отменить? Гостю вернётся {amount}.", CancelOk = "Отменить", CancelGuard = "Заказ отложен: отмена — через окно отложенного.",
        CreatedToast = "Отложено для {name} до {date}", PaidToast = "Внесено {amount}", UntilToast = "Новый срок: {date}",
        CancelledToast = "Отменено, возвращено {amount}", CardRefundHint = "Верните {amount} на карту на терминале.",
        FiscalUnsupported = "ККТ не пробила возврат аванса: оформите его вручную.", FiscalFailed = "Часть чеков возврата не пробита.",
        RegistryMissing = "Часть возвратов не записана в реестр.", MovementFailed = "Выдача наличных не записана в смену.",
        HintPartials = "У заказа есть оплаты: отложить его нельзя.", HintRuNoPrepay = "ККТ не готова принять аванс.",
        HoldNotConfirmed = "склад не подтвердил бронь", Overdue = "просрочено", DueToday = "сегодня", DaysLeft = "осталось {n} дн.",
        ErrSave = "Не сохранилось. Повторите.", ErrShift = "Откройте смену.", ErrName = "Укажите имя гостя.",
        ErrUntil = "Срок — дата ГГГГ-ММ-ДД.", ErrUntilPast = "Срок уже прошёл.", ErrDeposit = "Укажите сумму взноса.",
        ErrDepositTooBig = "Взнос больше остатка.",
    };

    /// <summary>
    /// English set, returned for a null locale and for any locale not starting with "ru"; it also
    /// assigns every property.
    /// </summary>
    private static readonly PosLayawayTexts En = new()
    {
        Command = "Layaway", TitleNew = "Put on layaway", TitleManage = "Layaway", TitleList = "Layaways",
        TabTicket = "Current", TabList = "Layaways", ListEmpty = "No layaways.", ListOpen = "Open",
        Intro = "Items are held for the guest against a deposit; the guest pays the rest by the due date.", Total = "Total", Paid = "Paid",
        Remaining = "Left", CustomerName = "Guest name", CustomerPhone = "Phone", Until = "Until (YYYY-MM-DD)",
        UntilHint = "After the date the layaway can be cancelled and deposits returned.", Deposit = "First deposit",
        DepositHint = "Above zero and no more than the total.", Method = "Method", MethodCash = "Cash", MethodCard = "Card", Cash = "Cash",
        Card = "Card", Note = "Note", Create = "Put on layaway", Close = "Close", Checkout = "To payment", Payments = "Deposits",
        RefundedMark = "returned", PayAmount = "Deposit amount", PayMore = "Pay more", PayConfirm = "Pay", PayMoreHint = "The last deposit closes the order.",
        ChangeUntil = "New due date", SaveUntil = "Save date", CancelReason = "Reason for cancelling", Cancel = "Cancel layaway",
        CancelConfirm = "Cancel? The guest gets {amount} back.", CancelOk = "Cancel layaway", CancelGuard = "This order is on layaway: cancel it from the layaway window.",
        CreatedToast = "Held for {name} until {date}", PaidToast = "Paid {amount}", UntilToast = "New due date: {date}",
        CancelledToast = "Cancelled, returned {amount}", CardRefundHint = "Refund {amount} to the card on the terminal.",
        FiscalUnsupported = "The register didn't print the deposit return: do it by hand.", FiscalFailed = "Some return receipts didn't print.",
        RegistryMissing = "Some returns weren't written to the registry.", MovementFailed = "The cash paid out wasn't recorded on the shift.",
        HintPartials = "The order has payments: it can't go on layaway.", HintRuNoPrepay = "The register isn't ready to take a deposit.",
        HoldNotConfirmed = "stock didn't confirm the hold", Overdue = "overdue", DueToday = "today", DaysLeft = "{n} days left",
        ErrSave = "Not saved. Try again.", ErrShift = "Open a shift.", ErrName = "Enter the guest's name.",
        ErrUntil = "The date is YYYY-MM-DD.", ErrUntilPast = "The date has passed.", ErrDeposit = "Enter the deposit amount.",
        ErrDepositTooBig = "The deposit is more than what's left.",
    };
}
