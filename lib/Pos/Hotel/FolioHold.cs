namespace Garvora.Pos.Hotel;

/// <summary>
/// Холд бара на карте гостя (преавторизация терминала под счёт): сумма в копейках, состояние ("held", "captured",
/// "voided"), когда, терминал и карта; кто снял холд.
/// </summary>
public sealed record FolioHold(string OpId, long AmountMinor, string Currency, string Status, string At, string? DeviceId, string? Vendor)
{
    public string? CardBrand { get; init; }
    public string? CardLast4 { get; init; }
    public string? AuthCode { get; init; }
    public string? ReleasedBySub { get; init; }
}
