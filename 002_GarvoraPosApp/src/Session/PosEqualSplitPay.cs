using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Device;
using Garvora.Pos.Card;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Session;

/// <summary>
/// Оплата счёта поровну: доля за долей, каждая пробивается чеком ККТ и записывается на заказ в облаке на открытую смену
/// (наличными или картой через терминал); последняя доля — весь остаток, её платят обычным листом оплаты. Облако закрывает заказ, когда доли покрыли счёт.
/// </summary>
public sealed class PosEqualSplitPay
{
    private readonly PosSession _session;
    private readonly PosCardModel _card;
    private readonly OrderPaymentsApi _payments;
    private readonly PosFiscalChannel _fiscal;
    private OrderSummary? _order;
    private long _paidMinor;

    public PosEqualSplitPay(PosSession session, PosCardModel card, PosOperatorModel operatorModel)
    {
        _session = session;
        _card = card;
        _payments = new OrderPaymentsApi(session.Auth.Sessions, session.Auth.Http);
        _fiscal = new PosFiscalChannel(session.Bridge.FiscalSaleAsync, session.Bridge.FiscalStatusAsync);
    }

    /// <summary>Лист деления; null — деления нет.</summary>
    public StateCell<EqualSplitUi?> State { get; } = new(null);

    public int Parts => State.Value?.Parts ?? EqualSplit.MinParts;

    private long TotalMinor => (long)Math.Round((_order?.TotalAmount ?? 0) * 100, MidpointRounding.AwayFromZero);

    /// <summary>Открывает деление заказа на части от того, что по нему ещё не оплачено; заказа без суммы или без ответа облака не делит.</summary>
    public async Task<bool> OpenAsync(OrderSummary order, int parts, EqualSplitTexts t)
    {
        if (order.TotalAmount <= 0) return false;
        _order = order;
        if (await PaidMinorAsync() is not { } paid)
        {
            _session.ShowFlash(t.Offline);
            return false;
        }
        _paidMinor = paid;
        var currency = _session.CurrentLocation is { Currency.Length: > 0 } l ? l.Currency : "RUB";
        State.Value = Quote(parts, 1, new EqualSplitUi { Currency = currency, CanCard = _card.Terminal.Value is not null });
        return true;
    }

    /// <summary>Сколько по заказу уже оплачено (копейки), как это знает облако; null — облако не ответило.</summary>
    private async Task<long?> PaidMinorAsync()
    {
        try
        {
            return await _session.Controller.LoadOrderForGateAsync(_order!.OrderId, _session.Life) is { } canon
                ? (long)Math.Round(((double?)canon["paidAmount"] ?? 0) * 100, MidpointRounding.AwayFromZero)
                : null;
        }
        catch (HttpRequestException)
        {
            return null;
        }
    }

    private EqualSplitUi Quote(int parts, int index, EqualSplitUi ui)
    {
        var share = EqualSplit.Share(TotalMinor, _paidMinor, Math.Clamp(parts, Math.Max(EqualSplit.MinParts, index), EqualSplit.MaxParts), index);
        var width = (TotalMinor / 100m).ToString("N2", CultureInfo.CurrentCulture).Length;
        return ui with { Share = share, WidthPer = width, Error = null, PartsBusy = false };
    }

    /// <summary>Другое число частей (из листа).</summary>
    public void SetParts(int parts, GarvoraDialog dialog, EqualSplitTexts t) => Want(parts, t);

    public void Want(int parts, EqualSplitTexts t)
    {
        if (State.Value is not { Busy: false } ui) return;
        State.Value = Quote(parts, ui.Share.Index, ui);
    }

    /// <summary>Доля пересчитана от того, что облако знает оплаченным (могли заплатить и мимо листа); false — не посчитана.</summary>
    public async Task<bool> EnsureQuotedAsync(EqualSplitTexts t)
    {
        if (State.Value is not { } ui) return false;
        State.Value = ui with { PartsBusy = true };
        if (await PaidMinorAsync() is not { } paid)
        {
            State.Value = ui with { PartsBusy = false, Error = t.Offline };
            return false;
        }
        _paidMinor = paid;
        State.Value = Quote(ui.Parts, ui.Share.Index, ui);
        return State.Value?.Fixed is not null;
    }

    /// <summary>Оплата текущей доли: "cash" — наличными, "card" — картой через терминал. Отказ оставляет долю с ошибкой.</summary>
    public async Task ConfirmAsync(string action, EqualSplitTexts t)
    {
        if (State.Value is not { Busy: false, Fixed: { } minor } ui || _order is not { } order) return;
        State.Value = ui with { Busy = true, Error = null };
        var paid = new JsonObject
        {
            ["method"] = action, ["amount"] = minor / 100d, ["tip"] = 0, ["split"] = ui.IndexLine(t),
        };
        try
        {
            var shift = await _session.Controller.CurrentShiftAsync(order.LocationId, _session.Life);
            paid["shiftId"] = shift?.Id;
            paid["cashierSub"] = shift?.Cashier.Sub;
            if (action == "card")
            {
                if (await _card.ChargeOrderAsync(order, minor, ui.Currency, _session.Life) is not { } charged)
                {
                    State.Value = ui with { Busy = false, Error = t.Failed };
                    return;
                }
                paid["card"] = charged;
            }
            // Доля кончается, как оплата листом: чек ККТ на её сумму со строками счёта, его номер — в оплате на заказе.
            var fiscal = await _fiscal.SaleAsync(order.LocationId, new JsonObject
            {
                ["orderId"] = order.OrderId, ["orderNumber"] = order.OrderNumber, ["currency"] = ui.Currency, ["total"] = minor / 100d,
                ["items"] = PosCheckout.TicketItems(_session.Controller.Taking.Value.AllLines),
                ["payments"] = new JsonArray(paid.DeepClone()),
            }, _session.Life);
            await _payments.PayAsync(order.LocationId, order.OrderId, new JsonArray(paid),
                fiscal.Ok ? new JsonObject { ["number"] = fiscal.Number, ["sign"] = fiscal.Sign } : null, _session.Life);
            if ((string?)paid["card"]?["opId"] is { } opId) _card.Flow.Recorded(opId);
            _paidMinor += minor;
            State.Value = Quote(ui.Parts, ui.Share.Index + 1, ui with { Busy = false });
            _session.ShowFlash(t.Paid);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            State.Value = ui with { Busy = false, Error = t.Failed };
        }
    }

    /// <summary>Закрывает лист; оплаченные доли остаются на заказе.</summary>
    public void Dismiss() => State.Value = null;
}
