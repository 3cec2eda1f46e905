using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Auth.Canon;
using Garvora.Core.Models;
using Garvora.Orders.Pay;
using Garvora.Pos.Card;
using Garvora.Pos.Money.FiscalFirst;

namespace Garvora.Pos.Host;

public sealed partial record CheckoutUi
{
    /// <summary>Идёт действие над недоведённой fiscal-first оплатой (терминал, запись, возврат).</summary>
    public bool FiscalFirstBusy { get; init; }
    /// <summary>Чек возврата пробит, а карта была списана: сколько кассир возвращает на карту на терминале.</summary>
    public double? FiscalFirstCardRefund { get; init; }
}

/// <summary>
/// Fiscal-first: чек пробит на ККТ, а облако оплату не записало. Лист оплаты держит заказ, журнал помнит оплату, пока
/// кассир её не доведёт: записать полученные деньги, провести карту ещё раз, записать другим способом или пробить
/// чек возврата (заказ остаётся неоплаченным).
/// </summary>
public sealed partial class CheckoutHost
{
    /// <summary>Журнал недоведённых оплат; общий с контроллером заказа.</summary>
    public FiscalFirstJournal Journal { get; set; } = new();

    /// <summary>Чек ККТ оплаты не пробит: продажа передаётся тому, кто хранит её для повтора (сеанс кассы).</summary>
    public Action<Garvora.Pos.Controller.FiscalSaleRecord>? FiscalFailed { get; set; }

    /// <summary>Способ, которым можно записать оплату вместо пробитого: карта ↔ наличные.</summary>
    public static string FiscalFirstOtherTo(FiscalFirstPending ff) => ff.Method == "card" ? "cash" : "card";

    /// <summary>Карту ещё не списали и терминал есть: её можно провести ещё раз.</summary>
    public bool FiscalFirstTerminalKnown() =>
        _card.TerminalKnown && State.Value.FiscalFirst is { } ff && Journal.Of(ff.OrderId) is { CardCharged: false };

    /// <summary>Другой способ возможен: карту не списали, а для карты нужен терминал.</summary>
    public bool FiscalFirstOtherAvailable() =>
        State.Value.FiscalFirst is { } ff && Journal.Of(ff.OrderId) is { CardCharged: false }
        && (FiscalFirstOtherTo(ff) == "cash" || _card.TerminalKnown);

    private FiscalFirstPending FiscalFirstHold(OrderSummary order, IReadOnlyList<Part> parts, JsonArray payments, double total, FiscalSaleOutcome fiscal, bool charged, double? received)
    {
        var method = parts.Count == 1 ? parts[0].Method : "mixed";
        var pending = new FiscalFirstPending(order.OrderId, order.LocationId, method, total, fiscal.Number?.ToString(CultureInfo.InvariantCulture),
            received is double r && method == "cash" ? Math.Max(0, CashTender.Round2(r - total)) : 0);
        Journal.Put(new FiscalFirstJournal.Entry(pending, payments, new JsonObject { ["number"] = fiscal.Number, ["sign"] = fiscal.Sign }, charged));
        return pending;
    }

    /// <summary>Кассир подтвердил, что деньги получены: оплата записывается на заказ по пробитому чеку.</summary>
    public Task FiscalFirstReceivedAsync(string? shiftId, string? cashierSub) =>
        FiscalFirstStepAsync(e => Task.FromResult<FiscalFirstJournal.Entry?>(e), shiftId, cashierSub);

    /// <summary>Карта ещё раз через терминал; одобрена — оплата записывается.</summary>
    public Task FiscalFirstRetryTerminalAsync(string? shiftId, string? cashierSub) =>
        FiscalFirstStepAsync(e => ChargeAsync(e, "card"), shiftId, cashierSub);

    /// <summary>Оплата записывается другим способом (карта — через терминал).</summary>
    public Task FiscalFirstOtherMethodAsync() =>
        State.Value.FiscalFirst is { } ff
            ? FiscalFirstStepAsync(e => FiscalFirstOtherTo(ff) == "card" ? ChargeAsync(e, "card") : Task.FromResult<FiscalFirstJournal.Entry?>(Switch(e, "cash", null)), null)
            : Task.CompletedTask;

    /// <summary>Чек возврата на ККТ: оплата снимается, заказ остаётся неоплаченным, лист открыт для новой оплаты; списанную
    /// карту кассир возвращает на терминале.</summary>
    public async Task FiscalFirstRefundAsync()
    {
        if (State.Value.FiscalFirst is not { } ff || Journal.Of(ff.OrderId) is not { } entry || State.Value.FiscalFirstBusy) return;
        _last = FiscalFirstRefundAsync;
        State.Update(s => s with { FiscalFirstBusy = true, Progress = null });
        var refund = await _fiscal.SaleAsync(ff.LocationId, new JsonObject
        {
            ["type"] = "refund", ["orderId"] = ff.OrderId, ["refundOf"] = ff.FiscalNo, ["total"] = ff.Amount,
            ["payments"] = entry.Payments.DeepClone(),
        }, default);
        if (!refund.Ok)
        {
            State.Update(s => s with { FiscalFirstBusy = false, Progress = new PaymentProgress.Failed((Ru ? "Чек возврата не пробит: " : "Refund receipt not printed: ") + refund.Error) });
            return;
        }
        Journal.Remove(ff.OrderId);
        // Списание карты на заказ уже не запишется: кассир возвращает его на терминале.
        var card = entry.Payments.OfType<JsonObject>().Where(o => o["card"] is not null).ToList();
        card.ForEach(o => _card.Recorded((string)o["card"]!["opId"]!));
        State.Update(s => s with { FiscalFirstBusy = false, FiscalFirst = null,
            FiscalFirstCardRefund = entry.CardCharged ? card.Sum(o => (long?)o["card"]!["amountMinor"] ?? 0) / 100d : null });
    }

    private async Task<FiscalFirstJournal.Entry?> ChargeAsync(FiscalFirstJournal.Entry e, string method)
    {
        var p = e.Pending;
        var request = new CardChargeRequest(p.LocationId, p.OrderId, null, (long)Math.Round(p.Amount * 100, MidpointRounding.AwayFromZero),
            (State.Value.Paying?.Currency ?? "").ToUpperInvariant(), "terminal", "bridge", "", ReaderTipRequest.Off);
        if (await _card.ChargeAsync(request, default) is not CardChargeState.Approved approved)
        {
            var reason = (_card.State.Value as CardChargeState.Declined)?.Reason ?? "";
            State.Update(s => s with { Progress = new PaymentProgress.Failed((Ru ? "Карта не прошла: " : "Card declined: ") + reason) });
            return null;
        }
        var next = Switch(e, method, approved.Payment);
        Journal.Put(next);
        return next;
    }

    /// <summary>Все оплаты записи — одним способом (карта — с одобрением терминала).</summary>
    private static FiscalFirstJournal.Entry Switch(FiscalFirstJournal.Entry e, string method, CardTerminalPayment? card)
    {
        var payments = new JsonArray();
        var amount = 0d;
        var tip = 0d;
        foreach (var n in e.Payments)
        {
            if (n is not JsonObject o || (string?)o["method"] is "giftcard" or "corporate") { payments.Add(n?.DeepClone()); continue; }
            amount += (double?)o["amount"] ?? 0;
            tip += (double?)o["tip"] ?? 0;
        }
        var paid = new JsonObject { ["method"] = method, ["amount"] = CashTender.Round2(amount), ["tip"] = CashTender.Round2(tip), ["discount"] = 0 };
        if (card is not null) paid["card"] = card.ToJson();
        payments.Insert(0, paid);
        return e with { Pending = e.Pending with { Method = method }, Payments = payments, CardCharged = card is not null || e.CardCharged };
    }

    private async Task FiscalFirstStepAsync(Func<FiscalFirstJournal.Entry, Task<FiscalFirstJournal.Entry?>> step, string? shiftId, string? cashierSub = null)
    {
        if (State.Value.FiscalFirst is not { } ff || Journal.Of(ff.OrderId) is not { } entry || State.Value.FiscalFirstBusy) return;
        // «Повторить» после сбоя повторяет этот шаг, а не оплату: чек уже пробит.
        _last = () => FiscalFirstStepAsync(step, shiftId, cashierSub);
        State.Update(s => s with { FiscalFirstBusy = true, Progress = null });
        var ready = await step(entry);
        if (ready is null)
        {
            State.Update(s => s with { FiscalFirstBusy = false, FiscalFirst = Journal.Of(ff.OrderId)?.Pending ?? s.FiscalFirst });
            return;
        }
        var payments = (JsonArray)ready.Payments.DeepClone();
        if (shiftId is not null)
            foreach (var n in payments)
                if (n is JsonObject o && o["shiftId"] is null) o["shiftId"] = shiftId;
        foreach (var n in payments)
            if (n is JsonObject o && o["cashierSub"] is null) o["cashierSub"] = cashierSub;
        OrderSummary saved;
        try
        {
            saved = await _payments.PayAsync(ff.LocationId, ff.OrderId, payments, ready.Fiscal?.DeepClone() as JsonObject, default);
        }
        catch (HttpRequestException e)
        {
            // Повтор только записывает готовую оплату: чек уже пробит, карта (если была) уже списана.
            _last = () => FiscalFirstStepAsync(_ => Task.FromResult<FiscalFirstJournal.Entry?>(ready), shiftId, cashierSub);
            State.Update(s => s with { FiscalFirstBusy = false, FiscalFirst = ready.Pending, Progress = new PaymentProgress.Failed(e.Message) });
            return;
        }
        Journal.Remove(ff.OrderId);
        foreach (var o in payments.OfType<JsonObject>())
            if ((string?)o["card"]?["opId"] is { } opId) _card.Recorded(opId);
        var tip = payments.OfType<JsonObject>().Sum(o => (double?)o["tip"] ?? 0);
        var fiscalText = Ru ? $"Чек ККТ № {ff.FiscalNo}" : $"Fiscal receipt No. {ff.FiscalNo}";
        var currency = State.Value.Paying?.Currency ?? "";
        State.Update(s => s with
        {
            Paying = null, FiscalFirst = null, FiscalFirstBusy = false, ResultCurrency = currency, ResultChange = ready.Pending.Method == "cash" ? ready.Pending.Change : 0,
            Progress = new PaymentProgress.Done(ready.Pending.Amount, CashTender.Round2(tip), ready.Pending.Method, fiscalText, true, true,
                saved.Status == "paid" ? CanonOutcome.Done : CanonOutcome.Unverified),
        });
    }
}

public sealed partial class CheckoutHost
{
    /// <summary>Перерисовать лист и экран покупателя по тому же состоянию (сменился язык гостя).</summary>
    public void RefreshDisplay() => State.Update(s => s);
}
