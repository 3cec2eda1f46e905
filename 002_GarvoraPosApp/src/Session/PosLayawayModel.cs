using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Orders.Pay;
using Garvora.Pos.Card;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Advance;
using Garvora.Pos.Money.Layaway;
using TakingApproval = Garvora.Orders.Taking.ReceiptApproval;
using ReceiptAudit = Garvora.Orders.Taking.ReceiptAudit;

namespace Garvora.Pos.App.Session;

/// <summary>Итог взноса: бронь после него и заказ, как его теперь хранит облако.</summary>
public sealed record LayawayDepositResult(PosLayaway Layaway, Garvora.Core.Models.OrderSummary Order);

/// <summary>Взнос закончен: прошёл ли и с чем.</summary>
public sealed record LayawayDepositDone(bool Ok, LayawayDepositResult? Result, string? Error);

/// <summary>
/// Отложенные заказы кассы: взнос (картой — через терминал; в России — чек аванса на ККТ) записывается оплатой заказа
/// с пометкой "advance", и облако закрывает заказ, когда взносы его покрыли; отмена возвращает взносы (наличные — выплатой
/// из смены, в России — чеками возврата аванса) и отменяет заказ.
/// </summary>
public sealed class PosLayawayModel
{
    private readonly PosSession _session;
    private readonly PosShiftModel _shift;
    private readonly PosCardModel _card;
    private readonly PosOperatorModel _operator;
    private readonly OrderPaymentsApi _payments;
    private readonly PosFiscalChannel _fiscal;
    private readonly CashShiftApi _shifts;

    public PosLayawayModel(PosSession session, PosShiftModel shift, PosCardModel card, PosOperatorModel operatorModel)
    {
        _session = session;
        _shift = shift;
        _card = card;
        _operator = operatorModel;
        _payments = new OrderPaymentsApi(session.Auth.Sessions, session.Auth.Http);
        _fiscal = new PosFiscalChannel(session.Bridge.FiscalSaleAsync, session.Bridge.FiscalStatusAsync);
        _shifts = new CashShiftApi(session.Auth.Http, async ct => (await session.Auth.Sessions.BrandAsync(ct)).ApiBase,
            ct => session.Auth.Sessions.CurrentIdTokenAsync(ct));
    }

    /// <summary>Взнос закончен (прошёл или нет).</summary>
    public event Action<LayawayDepositDone>? Done;

    public PosLayawayTexts T => PosLayawayTexts.ForLocale(_session.Locale);

    /// <summary>Сегодня по часам кассы (yyyy-MM-dd).</summary>
    public string Today => DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public bool Busy { get; private set; }

    /// <summary>Открытая смена точки; null — смены нет.</summary>
    public Task<string?> ShiftIdAsync(string locationId)
        => Task.FromResult(_shift.State.Value.Current is { IsOpen: true } cur ? cur.Id : null);

    /// <summary>
    /// Взнос по отложенному (<paramref name="created"/> — первый: бронь записывается на заказ перед ним). Картой —
    /// через терминал; где аванс пробивается на ККТ — чек аванса; затем оплата на заказе. false — взнос не прошёл.
    /// </summary>
    public async Task<bool> DepositAsync(LayawayState st, PosLayaway lay, bool created, long amountMinor, string method, string shiftId)
    {
        if (Busy) return false;
        Busy = true;
        var order = st.Order;
        try
        {
            if (created) await _session.Controller.SaveLayawayAsync(st.LocationId, order.OrderId, lay, _session.Life);
            var opId = Guid.NewGuid().ToString("N");
            var paid = new JsonObject
            {
                ["method"] = method, ["amount"] = amountMinor / 100d, ["tip"] = 0, ["advance"] = true, ["shiftId"] = shiftId, ["opId"] = opId,
            };
            if (method == "card")
            {
                if (await _card.ChargeOrderAsync(order, amountMinor, _session.CurrentLocation?.Currency is { Length: > 0 } c ? c : "RUB",
                        _session.Life) is not { } charged)
                    return Finish(new LayawayDepositDone(false, null, T.ErrSave));
                paid["card"] = charged;
            }
            JsonObject? fiscal = null;
            if (PosAdvances.Visible(_session.CurrentLocation?.Country))
            {
                var receipt = new JsonObject
                {
                    ["operationId"] = opId, ["kind"] = "advance", ["orderId"] = order.OrderId, ["total"] = amountMinor / 100d,
                    ["items"] = new JsonArray(new JsonObject { ["name"] = PosAdvanceTexts.ForLocale(_session.Locale).LineName, ["qty"] = 1, ["price"] = amountMinor / 100d, ["total"] = amountMinor / 100d }),
                    ["payments"] = new JsonArray(new JsonObject { ["method"] = method, ["amount"] = amountMinor / 100d }),
                };
                var outcome = await _fiscal.SaleAsync(order.LocationId, receipt, _session.Life);
                if (!outcome.Ok) return Finish(new LayawayDepositDone(false, null, outcome.Error));
                fiscal = new JsonObject { ["number"] = outcome.Number, ["fiscalSign"] = outcome.Sign, ["kind"] = "advance" };
            }
            var after = await _payments.PayAsync(order.LocationId, order.OrderId, new JsonArray(paid), fiscal, _session.Life);
            if ((string?)paid["card"]?["opId"] is { } cardOp) _card.Flow.Recorded(cardOp);
            return Finish(new LayawayDepositDone(true, new LayawayDepositResult(lay with { Hold = lay.Hold ?? "held" }, after), null));
        }
        catch (HttpRequestException e)
        {
            return Finish(new LayawayDepositDone(false, null, e.Message));
        }
        finally
        {
            Busy = false;
        }
    }

    private bool Finish(LayawayDepositDone done)
    {
        if (!done.Ok && done.Error is { } error) _session.ShowFlash(T.ErrSave + " · " + error);
        Done?.Invoke(done);
        return done.Ok;
    }

    /// <summary>Одобрение возврата взносов (PIN старшего); null — отказано или брошено.</summary>
    public async Task<(ReceiptAudit, TakingApproval)?> ApproveRefundAsync(string title, string locationId, string orderId)
    {
        if (await _operator.RequestApprovalAsync(ApprovalKind.Refund, title) is not { } a) return null;
        var me = _operator.Operator;
        var audit = new ReceiptAudit(me?.Sub ?? _session.Me.Value?.Sub, me?.Name ?? _session.Me.Value?.Name, DateTimeOffset.UtcNow.ToString("O"));
        return (audit, new TakingApproval { BySub = a.BySub, ByName = a.ByName, ByRole = a.ByRole, Kind = "refund", Detail = a.Detail });
    }

    /// <summary>
    /// Отмена: бронь с отметкой отмены записывается на заказ — облако отменяет заказ и помечает взносы возвращёнными.
    /// Наличные выдаются из ящика, карта возвращается на терминале (сумма в итоге).
    /// </summary>
    public async Task<LayawayCancelDone?> CancelAsync(LayawayState st, string? shiftId, string why, ReceiptAudit? audit, TakingApproval? approval)
    {
        if (Busy || st.Active is not { } lay) return null;
        Busy = true;
        try
        {
            var live = st.Advances.Where(a => a.RefundedBy is null).ToList();
            await _session.Controller.SaveLayawayAsync(st.LocationId, st.Order.OrderId,
                lay with { CancelledAt = DateTimeOffset.UtcNow.ToString("O"), CancelReason = why }, _session.Life);
            var card = live.Where(a => a.Method == "card").Sum(a => PosLayaways.ToMinor(a.Amount));
            var cash = live.Where(a => a.Method != "card").Sum(a => PosLayaways.ToMinor(a.Amount));
            // Наличные взносы выдаются из ящика: выплата записывается в смену.
            var movementFailed = 0;
            if (cash > 0 && shiftId is not null)
            {
                try
                {
                    await _shifts.MoveAsync(shiftId, CashMovementType.PayOut, cash / 100d, T.CancelReason + ": " + why,
                        new SupplierPayout(null, null, CashMovementCategories.Other, null), false, _session.Life);
                }
                catch (HttpRequestException) { movementFailed = 1; }
            }
            // Где аванс пробивался на ККТ, каждый возвращённый взнос — чек возврата аванса.
            var fiscalFailed = 0;
            if (PosAdvances.Visible(_session.CurrentLocation?.Country))
            {
                foreach (var a in live)
                {
                    var back = new JsonObject
                    {
                        ["operationId"] = "return-" + st.Order.OrderId + "-" + a.PaidAt, ["kind"] = "advance_return", ["orderId"] = st.Order.OrderId,
                        ["total"] = a.Amount, ["payments"] = new JsonArray(new JsonObject { ["method"] = a.Method, ["amount"] = a.Amount }),
                    };
                    if (!(await _fiscal.SaleAsync(st.LocationId, back, _session.Life)).Ok) fiscalFailed++;
                }
            }
            return new LayawayCancelDone(true, null, cash + card, card, false, fiscalFailed, 0, movementFailed);
        }
        catch (HttpRequestException e)
        {
            return new LayawayCancelDone(false, e.Message, 0, 0, false, 0, 0, 0);
        }
        finally
        {
            Busy = false;
        }
    }
}
