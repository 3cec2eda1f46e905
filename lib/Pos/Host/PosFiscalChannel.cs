/*
 * Sends a sale receipt to the fiscal register through the bridge and reads whether the register is
 * ready. Both operations go through two delegates passed into the constructor, so the channel
 * itself does no HTTP. A sale's bridge reply becomes a FiscalSaleOutcome. When a relay is given,
 * every sale's outcome, failed ones included, is then announced to the location's other devices
 * before it is returned.
 */
using System.Text.Json.Nodes;
using Garvora.Print.Bridge;

namespace Garvora.Pos.Host;

/// <summary>Итог пробития чека на ККТ: пробит (номер, фискальный признак), ККТ отказала, или моста нет.</summary>
public sealed record FiscalSaleOutcome(bool Ok, int? Number, string? Sign, string? Error);

/// <summary>
/// Канал кассы к ККТ через мост: продажа (тело чека JSON → номер и признак чека) и состояние ККТ.
/// </summary>
public sealed class PosFiscalChannel
{
    /// <summary>
    /// Sale delegate: location id and the receipt's JSON text go in, the raw bridge reply comes
    /// back.
    /// </summary>
    private readonly Func<string?, string, CancellationToken, Task<BridgeHttpReply>> _sale;
    private readonly Func<string?, CancellationToken, Task<BridgeHttpReply>> _status;

    /// <summary>
    /// Stays null when the two-argument constructor is used, and then SaleAsync makes no
    /// announcement.
    /// </summary>
    private readonly WsHardwareRelay? _relay;

    public PosFiscalChannel(Func<string?, string, CancellationToken, Task<BridgeHttpReply>> sale,
        Func<string?, CancellationToken, Task<BridgeHttpReply>> status)
    {
        _sale = sale;
        _status = status;
    }

    /// <summary>С <paramref name="relay"/>: итог каждой продажи на ККТ сообщается другим устройствам точки.</summary>
    public PosFiscalChannel(Func<string?, string, CancellationToken, Task<BridgeHttpReply>> sale,
        Func<string?, CancellationToken, Task<BridgeHttpReply>> status, WsHardwareRelay? relay)
        : this(sale, status)
    {
        _relay = relay;
    }

    public async Task<FiscalSaleOutcome> SaleAsync(string? locationId, JsonObject receipt, CancellationToken ct)
    {
        // The bridge call comes first, so the announcement always carries the real result.
        var outcome = await SaleOnBridgeAsync(locationId, receipt, ct);
        if (_relay is not null)
            await _relay.AnnounceAsync("fiscal.sale", locationId, new JsonObject { ["ok"] = outcome.Ok, ["number"] = outcome.Number }, ct);
        return outcome;
    }

    private async Task<FiscalSaleOutcome> SaleOnBridgeAsync(string? locationId, JsonObject receipt, CancellationToken ct)
    {
        switch (await _sale(locationId, receipt.ToJsonString(), ct))
        {
            // Any 2xx reply counts as a sale; number and fiscalSign are read from the body and are
            // null when absent.
            case BridgeHttpReply.Answered { Status: >= 200 and < 300 } ok:
                var json = JsonNode.Parse(ok.Body);
                return new FiscalSaleOutcome(true, (int?)json?["number"], (string?)json?["fiscalSign"], null);
            // A non-2xx reply keeps the status and body in the error text.
            case BridgeHttpReply.Answered fail:
                return new FiscalSaleOutcome(false, null, null, $"ККТ: {fail.Status} {fail.Body}");
            case BridgeHttpReply.NoAnswer none:
                return new FiscalSaleOutcome(false, null, null, none.Reason);
            // Any other reply type still ends as a failure, with a fixed error text.
            default:
                return new FiscalSaleOutcome(false, null, null, "no answer");
        }
    }

    /// <summary>ККТ готова; null — мост не ответил.</summary>
    public async Task<bool?> ReadyAsync(string? locationId, CancellationToken ct) =>
        await _status(locationId, ct) is BridgeHttpReply.Answered { Status: 200 } ok
            ? (bool?)JsonNode.Parse(ok.Body)?["ready"] ?? false
            : null;
}
