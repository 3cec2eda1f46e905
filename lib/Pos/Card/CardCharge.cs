using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Device;
using Garvora.Print.Bridge;

namespace Garvora.Pos.Card;

/// <summary>Спрашивать ли чаевые на терминале.</summary>
public enum ReaderTipRequest { Off, Ask }

/// <summary>Чаевые, набранные на терминале (в копейках); <see cref="Unknown"/> — терминал не сказал.</summary>
public sealed record ReaderTip(long Minor, bool Unknown)
{
    public static ReaderTip None { get; } = new(0, false);
}

/// <summary>Заявка на оплату картой через терминал моста. Сумма в копейках.</summary>
public sealed record CardChargeRequest(string LocationId, string OrderId, string? OrderRef, long AmountMinor, string Currency,
    string Terminal, string Vendor, string Note, ReaderTipRequest ReaderTip);

/// <summary>Одобренная терминалом оплата: номер операции, код авторизации, сумма.</summary>
public sealed record CardTerminalPayment(string OpId, string AuthCode, long AmountMinor, string Terminal)
{
    public JsonObject ToJson() => new()
    {
        ["opId"] = OpId,
        ["authCode"] = AuthCode,
        ["amountMinor"] = AmountMinor,
        ["terminal"] = Terminal,
    };
}

/// <summary>Состояние оплаты картой на экране.</summary>
public abstract record CardChargeState
{
    public sealed record Idle : CardChargeState;
    public sealed record Charging(CardChargeRequest Request) : CardChargeState;
    public sealed record Approved(CardChargeRequest Request, CardTerminalPayment Payment) : CardChargeState;
    /// <summary>Отказ. <see cref="CanRetry"/> — терминал недоступен (а не банк отказал), можно повторить.</summary>
    public sealed record Declined(CardChargeRequest Request, string Reason, bool CanRetry) : CardChargeState;
}

/// <summary>
/// Оплата картой через мост: заявка уходит терминалу моста (<c>POST /card/charge</c>), ответ — одобрено с кодом
/// авторизации или отказ. Нет моста — отказ с возможностью повторить.
/// </summary>
public sealed class CardChargeFlow
{
    private readonly PosBridge _bridge;

    public CardChargeFlow(PosBridge bridge) => _bridge = bridge;

    public StateCell<CardChargeState> State { get; } = new(new CardChargeState.Idle());

    public bool Busy => State.Value is CardChargeState.Charging;

    public async Task<CardChargeState> ChargeAsync(CardChargeRequest request, CancellationToken ct)
    {
        State.Value = new CardChargeState.Charging(request);
        var body = new JsonObject
        {
            ["amount"] = JsonValue.Create(request.AmountMinor / 100m),
            ["currency"] = request.Currency,
            ["orderId"] = request.OrderId,
            ["orderRef"] = request.OrderRef,
            ["tip"] = request.ReaderTip == ReaderTipRequest.Ask,
        }.ToJsonString();
        var link = await _bridge.DeviceLinkAsync(ct, probe: false);
        var reply = await link.Send("POST", "/card/charge", body, TimeSpan.FromSeconds(90), ct);
        State.Value = reply switch
        {
            BridgeHttpReply.Answered { Status: 200 } ok when Parse(ok.Body) is { } json => (bool?)json["approved"] == true
                ? new CardChargeState.Approved(request, new CardTerminalPayment(
                    Guid.NewGuid().ToString("N"), (string?)json["auth"] ?? "", request.AmountMinor, request.Terminal))
                : new CardChargeState.Declined(request, (string?)json["reason"] ?? "declined", false),
            BridgeHttpReply.Answered a => new CardChargeState.Declined(request, "bridge " + a.Status.ToString(CultureInfo.InvariantCulture), true),
            BridgeHttpReply.NoAnswer n => new CardChargeState.Declined(request, n.Reason, true),
            _ => new CardChargeState.Declined(request, "no answer", true),
        };
        return State.Value;
    }

    private static JsonObject? Parse(string body)
    {
        try { return JsonNode.Parse(body) as JsonObject; }
        catch (System.Text.Json.JsonException) { return null; }
    }
}
