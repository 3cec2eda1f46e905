namespace Garvora.Pos.Hotel;

/// <summary>Сообщения начисления на номер по языку интерфейса; английский, когда язык не русский.</summary>
public sealed record RoomChargeTexts(string FolioSentToTab, string Confirmed)
{
    public static RoomChargeTexts ForLocale(string? locale) => (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    private static readonly RoomChargeTexts Ru = new("Отправлено на счёт номера — ждём подтверждения", "Начислено на счёт: {folio}");
    private static readonly RoomChargeTexts En = new("Sent to the room folio; waiting for confirmation", "Charged to the folio: {folio}");
}
