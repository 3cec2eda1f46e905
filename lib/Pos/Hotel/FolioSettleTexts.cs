/*
 * Holds the labels, hints and messages of the guest-folio settlement screen as two fixed sets,
 * Russian and English, and picks one by interface locale. Both sets are built once as static
 * instances and handed out shared, and their init-only properties keep them from being changed
 * after that. Every property is required, so a text added here has to be given in both sets or the
 * code won't compile.
 */
namespace Garvora.Pos.Hotel;

/// <summary>Тексты расчёта по счёту гостя по языку интерфейса; английский, когда язык не русский.</summary>
public sealed record FolioSettleTexts
{
    /// <summary>
    /// Titles, action buttons and done messages come in pairs: one wording for closing the folio
    /// and one for taking a stay payment while the folio stays open.
    /// </summary>
    public required string FolioSettleTitle { get; init; }
    public required string FolioStayPayTitle { get; init; }
    public required string FolioClose { get; init; }
    public required string FolioStayPay { get; init; }
    public required string FolioSettled { get; init; }
    public required string FolioStayPaid { get; init; }
    public required string FolioSettleError { get; init; }
    public required string FolioReceiptFailed { get; init; }
    /// <summary>
    /// Carries a {name} placeholder that these texts don't fill; whoever shows the badge has to
    /// replace it.
    /// </summary>
    public required string FolioRoomBadge { get; init; }
    public required string FolioPaidAlready { get; init; }
    public required string FolioBalance { get; init; }
    /// <summary>
    /// Hints for the two ways a settlement leaves the folio open: the guest is known to stay on, or
    /// the stay couldn't be read.
    /// </summary>
    public required string FolioStayHint { get; init; }
    public required string FolioStayUnknownHint { get; init; }
    /// <summary>
    /// Carries an {amount} placeholder; the two hints after it say what happens to the overpayment
    /// when the folio stays open and when it closes.
    /// </summary>
    public required string OverpaidTitle { get; init; }
    public required string OverpaidStayHint { get; init; }
    public required string OverpaidRefundHint { get; init; }
    public required string PayCash { get; init; }
    public required string PayCard { get; init; }
    public required string SplitPay { get; init; }
    public required string SplitCash { get; init; }
    public required string SplitCard { get; init; }
    public required string SplitHint { get; init; }
    public required string Received { get; init; }
    public required string ExactAmount { get; init; }
    public required string Change { get; init; }
    /// <summary>
    /// Text for cash received that is below the balance due.
    /// </summary>
    public required string InsufficientCash { get; init; }
    public required string Saving { get; init; }
    public required string Total { get; init; }
    public required string ReceiptNumberLabel { get; init; }
    public required string NextGuest { get; init; }
    public required string ShiftRequired { get; init; }
    public required string SavedOffline { get; init; }
    public required string RoomChargeSlip { get; init; }

    /// <summary>
    /// Matches the locale prefix case-insensitively: "ru", "ru-RU" and "RU" give Russian, while
    /// null, empty, "en-US" or any other value give English.
    /// </summary>
    public static FolioSettleTexts ForLocale(string? locale) => (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    /// <summary>
    /// ForLocale returns this instance as is, so every caller shares the one object.
    /// </summary>
    private static readonly FolioSettleTexts Ru = new()
    {
        FolioSettleTitle = "Расчёт по счёту", FolioStayPayTitle = "Оплата проживания", FolioClose = "Закрыть счёт",
        FolioStayPay = "Принять оплату", FolioSettled = "Счёт закрыт", FolioStayPaid = "Оплата принята",
        FolioSettleError = "Счёт не найден или не закрыт", FolioReceiptFailed = "Чек не пробит — счёт не закрыт",
        FolioRoomBadge = "Номер {name}", FolioPaidAlready = "Уже оплачено", FolioBalance = "К оплате",
        FolioStayHint = "Гость живёт дальше: оплата войдёт в счёт, счёт останется открытым.",
        FolioStayUnknownHint = "Не удалось узнать, живёт ли гость: счёт останется открытым.",
        OverpaidTitle = "Переплата {amount}.", OverpaidStayHint = "Она останется на счёте проживания.",
        OverpaidRefundHint = "Верните её гостю при закрытии.", PayCash = "Наличные", PayCard = "Карта",
        SplitPay = "Раздельно", SplitCash = "Наличными", SplitCard = "Картой", SplitHint = "Часть наличными, остаток картой.",
        Received = "Получено", ExactAmount = "Без сдачи", Change = "Сдача", InsufficientCash = "Меньше суммы к оплате",
        Saving = "Сохраняем…", Total = "Итого", ReceiptNumberLabel = "Чек", NextGuest = "Следующий гость",
        ShiftRequired = "Откройте смену, чтобы принять оплату.", SavedOffline = "Сохранено на кассе, отправим при связи.",
        RoomChargeSlip = "Слип на номер",
    };

    /// <summary>
    /// Fallback set for every locale that doesn't start with "ru".
    /// </summary>
    private static readonly FolioSettleTexts En = new()
    {
        FolioSettleTitle = "Settle folio", FolioStayPayTitle = "Stay payment", FolioClose = "Close folio",
        FolioStayPay = "Take payment", FolioSettled = "Folio closed", FolioStayPaid = "Payment taken",
        FolioSettleError = "The folio wasn't found or closed", FolioReceiptFailed = "No receipt — the folio stays open",
        FolioRoomBadge = "Room {name}", FolioPaidAlready = "Paid already", FolioBalance = "Balance due",
        FolioStayHint = "The guest stays on: the payment goes on the folio and it stays open.",
        FolioStayUnknownHint = "The stay couldn't be read: the folio stays open.",
        OverpaidTitle = "Overpaid by {amount}.", OverpaidStayHint = "It stays on the stay's folio.",
        OverpaidRefundHint = "Give it back to the guest on closing.", PayCash = "Cash", PayCard = "Card",
        SplitPay = "Split", SplitCash = "Cash", SplitCard = "Card", SplitHint = "Part in cash, the rest by card.",
        Received = "Received", ExactAmount = "Exact", Change = "Change", InsufficientCash = "Less than the balance",
        Saving = "Saving…", Total = "Total", ReceiptNumberLabel = "Receipt", NextGuest = "Next guest",
        ShiftRequired = "Open a shift to take payment.", SavedOffline = "Saved on the till; it will be sent when online.",
        RoomChargeSlip = "Room charge slip",
    };
}
