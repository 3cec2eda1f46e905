using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Device;
using Garvora.Device.Bridge;
using System.Text.Json.Nodes;
using Garvora.Pos.App.Session;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Print.Bridge;

namespace Garvora.Pos.Card;

/// <summary>
/// Оплата картой кассы: терминал моста (из его списка устройств), поток списания с журналом и владелец списания,
/// которому уходит одобрение (лист чаевых после оплаты и др.). Лежит в приложении: владелец — его контракт.
/// </summary>
public sealed class PosCardModel
{
    readonly PosBridge _bridge;
    (CardChargeRequest Request, ICardChargeOwner Owner)? _last;

    public PosCardModel(PosBridge bridge, string journalPath, OrderPaymentsApi payments)
    {
        _bridge = bridge;
        Flow = new CardChargeFlow(bridge, journalPath);
        // Разбор прошлого запуска: кассир подтвердил списание — оплата записывается на заказ, запись журнала закрывается.
        Flow.RecoveredPaid += entry => _ = RecordRecoveredAsync(payments, entry);
        // Терминал перечитывается, когда мост появился или сменилась привязка.
        bridge.Pair.Changed += pair => _ = RefreshTerminalAsync();
        bridge.LocalPort.Changed += port => _ = RefreshTerminalAsync();
        _ = RefreshTerminalAsync();
        Flow.LoadRecovery();
    }

    public CardChargeFlow Flow { get; }

    /// <summary>Терминал моста; null — моста или терминала нет.</summary>
    public StateCell<CardTerminalInfo?> Terminal => Flow.Terminal;

    /// <summary>Имя терминала для чека и заявки.</summary>
    public static string Label(CardTerminalInfo info) => info.Name.Length > 0 ? info.Name : info.Id;

    /// <summary>Списание суммы заказа терминалом (без чаевых на ридере); одобрено — оплата для записи на заказ, иначе null.</summary>
    internal async Task<JsonObject?> ChargeOrderAsync(Garvora.Core.Models.OrderSummary order, long minor, string currency, CancellationToken ct) =>
        await Flow.ChargeAsync(new CardChargeRequest(order.LocationId, order.OrderId,
            order.OrderNumber > 0 ? order.OrderNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) : null, minor, currency.ToUpperInvariant(),
            Terminal.Value is { } info ? Label(info) : "terminal", "bridge", "", ReaderTipRequest.Off), ct) is CardChargeState.Approved approved
            ? approved.Payment.ToJson() : null;

    /// <summary>Запускает списание для владельца; false — идёт другое списание.</summary>
    public bool Charge(CardChargeRequest request, ICardChargeOwner owner)
    {
        if (Flow.Busy) return false;
        _last = (request, owner);
        _ = RunAsync(request, owner);
        return true;
    }

    /// <summary>Повтор последнего списания после отказа: владельца или листа оплаты; иначе лист просто закрывается.</summary>
    public Task RetryAsync()
    {
        if (_last is { } last && Flow.State.Value is CardChargeState.Declined)
            return RunAsync(last.Request, last.Owner);
        var declined = Flow.State.Value is CardChargeState.Declined;
        Flow.Reset();
        return declined && RetryChosen is { } retry ? retry() : Task.CompletedTask;
    }

    /// <summary>Повтор для списания без владельца (лист оплаты): повторяет оплата.</summary>
    public event Func<Task>? RetryChosen;

    /// <summary>Кассир платит другим способом: списание отменено для владельца.</summary>
    public void OtherMethod()
    {
        var owner = _last?.Owner;
        _last = null;
        Flow.Reset();
        if (owner is null) OtherMethodChosen?.Invoke();
        else owner.Cancelled();
    }

    /// <summary>Другой способ выбран для списания без владельца (лист оплаты): слушает оплата.</summary>
    public event Action? OtherMethodChosen;

    /// <summary>
    /// Отмена на терминале списания из разбора, пока оно ждёт ответа кассира (<c>POST /card/void</c>: мост точки, затем LAN).
    /// Отменено — запись журнала закрывается, как «не оплачено»; null — разбирать нечего.
    /// </summary>
    public async Task<FiscalOpResult?> VoidRecoveryAsync()
    {
        if (Flow.State.Value is not CardChargeState.Recovery { Stage: RecoveryStage.WaitingOperator } r) return null;
        var e = r.Entry;
        var body = new JsonObject { ["opId"] = e.OpId, ["amount"] = JsonValue.Create(e.AmountMinor / 100m), ["currency"] = e.Currency }.ToJsonString();
        var reply = await _bridge.LocalOpAsync(e.LocationId, "POST", "/card/void", body, TimeSpan.FromSeconds(90), CancellationToken.None);
        if (reply is not BridgeHttpReply.Answered)
            reply = await _bridge.LanOpAsync(e.LocationId, "POST", "/card/void", body, TimeSpan.FromSeconds(90), CancellationToken.None);
        FiscalOpResult result = reply switch
        {
            BridgeHttpReply.Answered { Status: >= 200 and < 300 } => new FiscalOpResult.Ok(null),
            BridgeHttpReply.Answered refused => new FiscalOpResult.Refused(ErrorOf(refused.Body) ?? "http_" + refused.Status),
            BridgeHttpReply.NoAnswer none => new FiscalOpResult.Unknown(none.Reason),
            _ => new FiscalOpResult.Unknown(""),
        };
        if (result is FiscalOpResult.Ok) Flow.RecoveryOperatorNotPaid();
        return result;
    }

    static string? ErrorOf(string body)
    {
        try { return string.IsNullOrWhiteSpace(body) ? null : (string?)JsonNode.Parse(body)?["error"]; }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>Ответ кассира на неизвестный исход списания.</summary>
    public void OperatorResolves(bool paid) => Flow.OperatorResolves(paid);

    async Task RunAsync(CardChargeRequest request, ICardChargeOwner owner)
    {
        if (await Flow.ChargeAsync(request, CancellationToken.None) is not CardChargeState.Approved approved) return;
        _last = null;
        if (await owner.ApprovedAsync(request, approved.Payment.OpId, approved.Payment, ReaderTip.None))
            Flow.Recorded(approved.Payment.OpId);
        Flow.Reset();
    }

    /// <summary>Оплата списания из разбора листом оплаты его счёта (чек ККТ, смена, итог на экране); false — счёт не открыт.</summary>
    public Func<string, CardTerminalPayment, Task<bool>>? PayRecovered { get; set; }

    async Task RecordRecoveredAsync(OrderPaymentsApi payments, PosChargeJournalEntry entry)
    {
        try
        {
            var card = new CardTerminalPayment(entry.OpId, entry.AuthCode ?? "", entry.AmountMinor, "");
            if (PayRecovered is { } sheet && await sheet(entry.OrderId, card))
            {
                // Запись журнала закрыл лист, если оплата записана; иначе разбор покажет её снова.
                Flow.LoadRecovery();
                return;
            }
            var paid = new JsonObject
            {
                ["method"] = "card",
                ["amount"] = entry.AmountMinor / 100d,
                ["card"] = card.ToJson(),
                ["recovered"] = true,
            };
            await payments.PayAsync(entry.LocationId, entry.OrderId, new JsonArray(paid), null, CancellationToken.None);
            Flow.Recorded(entry.OpId);
            Flow.LoadRecovery();
        }
        catch (System.Net.Http.HttpRequestException)
        {
            // Запись остаётся «одобрено, не записано» — разбор показывает её снова.
            Flow.LoadRecovery();
        }
    }

    /// <summary>Перечитывает терминал моста (и при открытии оплаты, с новой проверкой моста: он мог пропасть или вернуться).</summary>
    internal async Task RefreshTerminalAsync(bool probe = false)
    {
        var link = await _bridge.DeviceLinkAsync(CancellationToken.None, probe);
        var reply = await link.Send("GET", "/devices", null, TimeSpan.FromSeconds(5), CancellationToken.None);
        Terminal.Value = reply is BridgeHttpReply.Answered a && BridgeRoster.Parse(a.Status, a.Body) is BridgeRoster.Ok ok
            && ok.Devices.FirstOrDefault(d => d.Role == "terminal") is { } t
                ? new CardTerminalInfo(t.Id, t.Name, null)
                : null;
    }
}
