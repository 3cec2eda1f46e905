using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Print.Bridge;

namespace Garvora.Pos.Device;

/// <summary>
/// Холды карты (преавторизация) через терминал моста: умеет ли терминал, поставить холд под операцию (та же
/// операция — тот же холд), узнать холд по операции, снять. Null в ответе — мост не ответил (исход неизвестен).
/// </summary>
public sealed class PosHoldBridge(Func<CancellationToken, Task<BridgeLink>> link)
{
    public PosHoldBridge(PosBridge bridge) : this(ct => bridge.DeviceLinkAsync(ct, probe: false)) { }

    /// <summary>Терминал ставит холды: true/false; null — мост не ответил.</summary>
    public async Task<bool?> PreauthSupportedAsync(string? terminalId)
    {
        var reply = await CallAsync("GET", "/card/preauth" + (terminalId is null ? "" : "?terminal=" + Uri.EscapeDataString(terminalId)), null,
            TimeSpan.FromSeconds(10));
        return reply is null ? null : (bool?)reply["supported"] ?? false;
    }

    /// <summary>Ставит холд (сумма в копейках); ответ терминала как есть: held, reason, auth, brand, last4.</summary>
    public Task<JsonObject?> PlaceAsync(string opId, long amountMinor, string currency, string? terminalId, string folioId) =>
        CallAsync("POST", "/card/preauth", new JsonObject
        {
            ["opId"] = opId, ["amount"] = JsonValue.Create(amountMinor / 100m), ["currency"] = currency, ["terminal"] = terminalId,
            ["folioId"] = folioId,
        }, TimeSpan.FromSeconds(90));

    /// <summary>Холд по операции (found=false — терминал его не ставил).</summary>
    public Task<JsonObject?> StatusAsync(string opId) =>
        CallAsync("POST", "/card/preauth/status", new JsonObject { ["opId"] = opId }, TimeSpan.FromSeconds(20));

    /// <summary>Списывает с холда сумму (не больше холда); ответ: captured, amount, reason.</summary>
    public Task<JsonObject?> CaptureAsync(string opId, long amountMinor, string? terminalId) =>
        CallAsync("POST", "/card/preauth/capture", new JsonObject
        {
            ["opId"] = opId, ["amount"] = JsonValue.Create(amountMinor / 100m), ["terminal"] = terminalId,
        }, TimeSpan.FromSeconds(90));

    public Task<JsonObject?> ReleaseAsync(string opId, string? terminalId) =>
        CallAsync("POST", "/card/preauth/release", new JsonObject { ["opId"] = opId, ["terminal"] = terminalId }, TimeSpan.FromSeconds(60));

    private async Task<JsonObject?> CallAsync(string method, string path, JsonObject? body, TimeSpan timeout)
    {
        var l = await link(CancellationToken.None);
        if (!l.Reachable) return null;
        return await l.Send(method, path, body?.ToJsonString(), timeout, CancellationToken.None) switch
        {
            BridgeHttpReply.Answered { Status: 200 } ok => JsonNode.Parse(ok.Body) as JsonObject,
            BridgeHttpReply.Answered a => new JsonObject { ["held"] = false, ["released"] = false, ["reason"] = "bridge " + a.Status.ToString(CultureInfo.InvariantCulture) },
            _ => null,
        };
    }
}
