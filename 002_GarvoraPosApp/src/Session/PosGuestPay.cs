using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Device;
using Garvora.Pos.Card;
using Garvora.Pos.Host;
using Garvora.Pos.Taking;

namespace Garvora.Pos.App.Session;

/// <summary>Оплата счёта одного гостя: сумма, валюта, идёт ли работа, можно ли картой, ошибка последней попытки.</summary>
public sealed record GuestPayUi(double Amount, string Currency, bool Busy, bool CanCard, string? Error);

/// <summary>
/// Оплата гостем своей части заказа: сумма его строк пробивается чеком ККТ и записывается на заказ в облаке на открытую
/// смену наличными или картой через терминал; облако закрывает заказ, когда оплаты покрыли счёт.
/// </summary>
public sealed partial class PosGuestPay
{
    private readonly PosSession _session;
    private readonly PosCardModel _card;
    private readonly OrderPaymentsApi _payments;
    private readonly PosFiscalChannel _fiscal;
    private OrderSummary? _order;
    private int _guestNo;

    public PosGuestPay(PosSession session, PosCardModel card)
    {
        _session = session;
        _card = card;
        _payments = new OrderPaymentsApi(session.Auth.Sessions, session.Auth.Http);
        _fiscal = new PosFiscalChannel(session.Bridge.FiscalSaleAsync, session.Bridge.FiscalStatusAsync);
    }

    public StateCell<GuestPayUi?> State { get; } = new(null);

    /// <summary>Открывает оплату гостя по строкам заказа на экране приёма.</summary>
    public async Task OpenAsync(OrderSummary order, int guestNo)
    {
        var ui = _session.Controller.Taking.Value;
        _order = order;
        _guestNo = guestNo;
        var due = (await LeftAsync(order)).FirstOrDefault(g => g.GuestNo == guestNo)?.Total ?? 0;
        State.Value = due > 0 ? new GuestPayUi(due, ui.Currency, false, _card.Terminal.Value is not null, null) : null;
    }

    /// <summary>
    /// Что осталось заплатить каждому гостю заказа на экране приёма: что гость уже заплатил по заказу, второй раз с него
    /// не берётся (без облака — как раньше, вся часть).
    /// </summary>
    public async Task<IReadOnlyList<SplitBillGuest>> LeftAsync(OrderSummary order)
    {
        var ui = _session.Controller.Taking.Value;
        JsonObject? saved;
        try { saved = await _session.Controller.LoadOrderForGateAsync(order.OrderId, _session.Life); }
        catch (HttpRequestException) { saved = null; }
        return PosSplitBill.Guests(ui, saved);
    }

    public async Task ConfirmAsync(string method)
    {
        if (State.Value is not { Busy: false } st || _order is not { } order) return;
        State.Value = st with { Busy = true, Error = null };
        var minor = (long)Math.Round(st.Amount * 100, MidpointRounding.AwayFromZero);
        var paid = new JsonObject { ["method"] = method, ["amount"] = st.Amount, ["tip"] = 0, ["guestNo"] = _guestNo };
        try
        {
            var shift = await _session.Controller.CurrentShiftAsync(order.LocationId, _session.Life);
            paid["shiftId"] = shift?.Id;
            paid["cashierSub"] = shift?.Cashier.Sub;
            if (method == "card")
            {
                if (await _card.ChargeOrderAsync(order, minor, st.Currency, _session.Life) is not { } charged)
                {
                    State.Value = st with { Busy = false, Error = Texts.NotPaid(_session.Locale) };
                    return;
                }
                paid["card"] = charged;
            }
            // Часть гостя кончается, как оплата листом: чек ККТ на её сумму, его номер — в оплате на заказе.
            var fiscal = await _fiscal.SaleAsync(order.LocationId, new JsonObject
            {
                ["orderId"] = order.OrderId, ["orderNumber"] = order.OrderNumber, ["currency"] = st.Currency, ["total"] = st.Amount,
                ["items"] = PosCheckout.TicketItems(GuestBill.Of(_session.Controller.Taking.Value.Lines, _session.Controller.Taking.Value.SentLines, _guestNo).Lines),
                ["payments"] = new JsonArray(paid.DeepClone()),
            }, _session.Life);
            var saved = await _payments.PayAsync(order.LocationId, order.OrderId, new JsonArray(paid),
                fiscal.Ok ? new JsonObject { ["number"] = fiscal.Number, ["sign"] = fiscal.Sign } : null, _session.Life);
            if ((string?)paid["card"]?["opId"] is { } opId) _card.Flow.Recorded(opId);
            State.Value = null;
            // Последняя часть закрыла заказ: на экране — новый чек, как после оплаты листом.
            if (saved.Status == "paid" && _session.Controller.Taking.Value.TargetOrder?.OrderId == order.OrderId)
                _session.Controller.StartNewOrder(location: order.LocationId);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            State.Value = st with { Busy = false, Error = Texts.NotPaid(_session.Locale) };
        }
    }

    public void Dismiss() => State.Value = null;

    private static class Texts
    {
        public static string NotPaid(string? locale) => (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase)
            ? "Оплата гостя не прошла." : "The guest's payment didn't go through.";
    }
}
