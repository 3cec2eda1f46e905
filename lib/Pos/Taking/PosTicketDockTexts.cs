/*
 * Holds the captions for the ticket's bottom dock and the QR bill dialog as an immutable record.
 * There is one shared Russian instance and one shared English instance, so every call to For hands
 * back the same object.
 */
namespace Garvora.Pos.Taking;

/// <summary>Тексты нижней панели чека на языке кассы (русский; английский для "en").</summary>
public sealed record PosTicketDockTexts
{
    public string PayMore { get; init; } = "";
    public string BillQr { get; init; } = "";
    public string PayCard { get; init; } = "";
    public string TablePick { get; init; } = "";
    public string QrTitle { get; init; } = "";
    public string QrHint { get; init; } = "";
    public string QrDone { get; init; } = "";

    /// <summary>
    /// Any locale starting with "en", in any case, gets English, for example "en-GB" or "EN". Null
    /// or any other locale gets Russian, because a null-conditional result is never equal to true.
    /// </summary>
    public static PosTicketDockTexts For(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    private static readonly PosTicketDockTexts Ru = new()
    {
        PayMore = "Ещё способы оплаты",
        BillQr = "Счёт по QR",
        PayCard = "Картой",
        TablePick = "Выбор стола",
        QrTitle = "Счёт по QR",
        QrHint = "Гость сканирует код и оплачивает счёт со своего телефона",
        QrDone = "Готово",
    };

    private static readonly PosTicketDockTexts En = new()
    {
        PayMore = "More ways to pay",
        BillQr = "Bill by QR",
        PayCard = "Card",
        TablePick = "Pick a table",
        QrTitle = "Bill by QR",
        QrHint = "The guest scans the code and pays the bill from their phone",
        QrDone = "Done",
    };
}
