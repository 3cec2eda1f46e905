namespace Garvora.Pos.Taking;

/// <summary>Подписи кнопок под чеком и листа выбора стола (русский; английский для "en").</summary>
public sealed record PosTicketDockTexts
{
    public string TablePick { get; init; } = "";
    public string BillQr { get; init; } = "";
    public string PayCard { get; init; } = "";

    public static PosTicketDockTexts For(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    private static readonly PosTicketDockTexts Ru = new() { TablePick = "Выбор стола", BillQr = "Счёт по QR", PayCard = "Картой" };
    private static readonly PosTicketDockTexts En = new() { TablePick = "Pick a table", BillQr = "Bill by QR", PayCard = "Card" };
}
