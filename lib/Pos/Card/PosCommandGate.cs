using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Pos.Device;

namespace Garvora.Pos.Card;

/// <summary>Ответ терминала на платёжную команду: прошла, ответ терминала, код отказа ("OFFLINE", "UNKNOWN" или причина).</summary>
public sealed record SignalResult(bool Success, JsonObject? Reply, string? Error);

/// <summary>
/// Платёжные команды кассы терминалу по одной: команда получает время (UTC) и продавца, следующая ждёт ответа
/// предыдущей. Сейчас это списание с холда ("capture": opId, amountMinor, terminal).
/// </summary>
public sealed class PosCommandGate
{
    public static PosCommandGate Instance { get; } = new();

    private readonly SemaphoreSlim _one = new(1, 1);

    public async Task<SignalResult> ForPaymentUtcAsync(PosHoldBridge bridge, string? merchantId, JsonObject payload, CancellationToken ct)
    {
        payload["at"] = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        payload["merchantId"] = merchantId;
        await _one.WaitAsync(ct);
        try
        {
            switch ((string?)payload["command"])
            {
                case "capture":
                    var reply = await bridge.CaptureAsync((string?)payload["opId"] ?? "", (long?)payload["amountMinor"] ?? 0, (string?)payload["terminal"]);
                    return reply is null ? new SignalResult(false, null, "UNKNOWN")
                        : (bool?)reply["captured"] == true ? new SignalResult(true, reply, null)
                        : new SignalResult(false, reply, (string?)reply["reason"] ?? "declined");
                default:
                    return new SignalResult(false, null, "unsupported");
            }
        }
        finally { _one.Release(); }
    }
}
