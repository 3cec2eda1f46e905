/*
 * Supplies Russian and English messages for paying for an appointment visit and booking the next
 * one. A case-insensitive "ru" locale prefix chooses between two fixed static sets.
 */
namespace Garvora.Pos.Service.Appointments;

/// <summary>Тексты расчёта по записи и записи на следующий визит по языку интерфейса; английский, когда язык не русский.</summary>
public sealed record PosAppointmentTexts
{
    /// <summary>
    /// Every property is required, so a set that leaves a text out does not compile.
    /// </summary>
    public required string BookVisit { get; init; }
    public required string BookVisitNone { get; init; }
    public required string VisitNotBillable { get; init; }
    public required string VisitAlreadyPaid { get; init; }
    public required string VisitLoadError { get; init; }
    /// <summary>
    /// CheckoutHint starts in lower case in both languages, so it reads as the tail of a longer
    /// phrase, not as a sentence of its own.
    /// </summary>
    public required string DepositLine { get; init; }
    public required string CheckoutHint { get; init; }

    /// <summary>
    /// Null, empty or any non-"ru" locale gives English.
    /// </summary>
    public static PosAppointmentTexts ForLocale(string? locale) => (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    private static readonly PosAppointmentTexts Ru = new()
    {
        BookVisit = "Записать на следующий визит",
        BookVisitNone = "Сначала откройте визит по записи",
        VisitNotBillable = "По этой записи нечего оплачивать",
        VisitAlreadyPaid = "Визит уже оплачен",
        VisitLoadError = "Визит не открылся",
        DepositLine = "Нужна предоплата",
        CheckoutHint = "гость оплатит её на открывшейся странице",
    };

    private static readonly PosAppointmentTexts En = new()
    {
        BookVisit = "Book next visit",
        BookVisitNone = "Open an appointment visit first",
        VisitNotBillable = "Nothing to charge for this appointment",
        VisitAlreadyPaid = "The visit is already paid",
        VisitLoadError = "Could not open the visit",
        DepositLine = "Deposit required",
        CheckoutHint = "the guest pays it on the page that opened",
    };
}
