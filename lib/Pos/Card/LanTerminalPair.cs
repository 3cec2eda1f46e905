using System.Text.Json.Serialization;

namespace Garvora.Pos.Card;

/// <summary>Связка кассы с мостом по LAN: адрес, порт, закреплённый отпечаток TLS-сертификата моста
/// (SHA-256, hex) и ключ, выданный мостом при вводе PIN.</summary>
public sealed record LanTerminalPair(string Host, int Port, string? Fingerprint, string Token)
{
    /// <summary>Карту проводим только через мост с закреплённым сертификатом.</summary>
    [JsonIgnore]
    public bool CanChargeCard => Fingerprint is not null;
}
