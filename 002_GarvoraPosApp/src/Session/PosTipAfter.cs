/*
 * Applies a tip added after an order is paid, through the order controller. Cash-path tips are
 * sent at once; card tips are first sent with the id "tip_check" and false, then charged on the
 * card terminal. The terminal answers through ApprovedAsync or Cancelled, since this object is the
 * charge owner. One StateCell holds the offered target, whether the sheet is open and a busy flag,
 * and Busy blocks ConfirmAsync, Clear, CloseSheet and Dismiss while a call runs. _cardCtx carries
 * the target and base amount from Charge to the terminal's answer.
 */
using Garvora.Core.Support;
using Garvora.Device;
using Garvora.Pos.App.Strings;
using Garvora.Pos.Card;
using Garvora.Pos.Controller;
using Garvora.Pos.Money;
using Globalization = System.Globalization;

namespace Garvora.Pos.App.Session;

/// <summary>
/// A null Target means no tip is offered; Busy is set only around controller calls.
/// </summary>
public sealed record TipAfterUiState(TipAfterTarget? Target = null, bool Open = false, bool Busy = false);

/// <summary>
/// Чаевые после оплаты: наличные - сразу, безнал - через карточный терминал.
/// В работе - не более одной операции.
/// </summary>
public sealed class PosTipAfter : ICardChargeOwner
{
    readonly PosSession _session;
    readonly PosCardModel _card;
    // Цель и сумма безналичной заявки - до ответа терминала.
    (TipAfterTarget Target, double Amount)? _cardCtx;

    public StateCell<TipAfterUiState> State { get; } = new(new TipAfterUiState());

    public PosTipAfter(PosSession session, PosCardModel card)
    {
        _session = session;
        _card = card;
    }

    /// <summary>
    /// A new offer replaces the whole state, so it starts with the sheet closed.
    /// </summary>
    public void Offer(TipAfterTarget target) => State.Value = new TipAfterUiState(target);

    public void Clear() { if (!State.Value.Busy) State.Value = new TipAfterUiState(); }

    /// <summary>
    /// Does nothing when no target is offered.
    /// </summary>
    public void OpenSheet() { if (State.Value.Target != null) State.Value = State.Value with { Open = true }; }

    public void CloseSheet() { if (!State.Value.Busy) State.Value = State.Value with { Open = false }; }

    public void Dismiss() { if (!State.Value.Busy) State.Value = new TipAfterUiState(); }

    /// <summary>
    /// Derived from the target's Subtotal by TipAfterPayment.TipFromPercent; no rounding is applied
    /// here.
    /// </summary>
    public static double Preset(TipAfterTarget t, int percent) => TipAfterPayment.TipFromPercent(t.Subtotal, percent);

    public async Task ConfirmAsync(double amount, string method)
    {
        var (target, _, busy) = State.Value;
        // !(amount > 0) also turns away NaN, since every comparison with NaN is false; zero and
        // negative amounts are ignored too.
        if (target == null || busy || !(amount > 0)) return;
        SetBusy(true);
        try
        {
            // Only the exact string "card" takes the terminal path; any other method goes straight
            // to the controller under that method name.
            if (method == "card") await ConfirmCardAsync(target, amount, method);
            else await ConfirmCashAsync(target, amount, method);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Failed(ex, reason: null);
        }
        finally
        {
            // On the card path Busy clears here once the request is handed to the terminal;
            // ApprovedAsync sets it again when the answer comes.
            SetBusy(false);
        }
    }

    async Task ConfirmCashAsync(TipAfterTarget target, double amount, string method)
    {
        // The op id is "tip_" followed by Unix milliseconds and the first four hex characters of a
        // new GUID, so two taps in the same millisecond still get different ids.
        var opId = "tip_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(Globalization.CultureInfo.InvariantCulture) + Guid.NewGuid().ToString("N")[..4];
        switch (await _session.Controller.TipAfterPaymentAsync(target.LocationId, target.OrderId, amount, method, target.ShiftId, opId, null, true, _session.Life))
        {
            case TipAfterPlan.Ok ok:
                Applied(target, ok.Amount);
                break;
            case TipAfterPlan.Rejected rejected:
                Failed(null, reason: rejected.Reason);
                break;
        }
    }

    async Task ConfirmCardAsync(TipAfterTarget target, double amount, string method)
    {
        var info = _card.Terminal.Value;
        // With no terminal known, the tip goes the direct route, still under the method "card".
        if (info == null) { await ConfirmCashAsync(target, amount, method); return; }
        // This check call uses a fixed id and false as its eighth argument, so a Rejected answer
        // stops before any card is charged.
        var plan = await _session.Controller.TipAfterPaymentAsync(target.LocationId, target.OrderId, amount, "card", target.ShiftId, "tip_check", null, false, _session.Life);
        if (plan is TipAfterPlan.Rejected rejected) { Failed(null, rejected.Reason); return; }
        // The amount is sent in minor units: 7.50 gives 750. The order number is sent only when
        // positive, and the currency is upper-cased.
        var request = new CardChargeRequest(target.LocationId, target.OrderId,
            target.OrderNumber > 0 ? target.OrderNumber.ToString(Globalization.CultureInfo.InvariantCulture) : null,
            (long)Math.Round(amount * 100, MidpointRounding.AwayFromZero), target.Currency.ToUpperInvariant(),
            PosCardModel.Label(info), info.Vendor ?? PosCardModel.Label(info), "", ReaderTipRequest.Off);
        // Заявка помнит цель и сумму до ответа терминала.
        _cardCtx = (target, amount);
        // If the terminal refuses the request, the context is dropped and the sheet stays as it
        // was.
        if (!_card.Charge(request, this)) { _cardCtx = null; return; }
        // The sheet closes while the terminal works; Cancelled reopens it.
        State.Value = State.Value with { Open = false };
    }

    public async Task<bool> ApprovedAsync(CardChargeRequest request, string opId, CardTerminalPayment payment, ReaderTip readerTip)
    {
        // A callback with no pending context, such as a second one for the same charge, is
        // refused.
        if (_cardCtx is not { } ctx) return false;
        var (target, baseAmount) = ctx; _cardCtx = null;
        // The final amount adds the tip entered on the reader: a base of 5.00 plus Minor 150 gives
        // 6.50.
        var amount = Math.Round(baseAmount + readerTip.Minor / 100.0, 2, MidpointRounding.AwayFromZero);
        SetBusy(true);
        try
        {
            if (await _session.Controller.TipAfterPaymentAsync(target.LocationId, target.OrderId, amount, "card",
                target.ShiftId, TipAfterPayment.CardId(opId), payment.ToJson(), true, _session.Life) is TipAfterPlan.Rejected rejected)
            {
                Failed(null, rejected.Reason);
                return false;
            }
            Applied(target, amount);
            // The tip is still applied; a risk record and a flash then report that the reader's
            // tip was not recorded.
            if (readerTip.Unknown)
            {
                _session.Controller.RecordRisk("reader_tip_unrecorded", request.LocationId, 0, "unknown · opId=" + opId, request.OrderId, request.OrderNumber);
                _session.ShowFlash(CardChargeTexts.ReaderTipUnrecorded(_session.Text));
            }
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Failed(ex, null);
            return false;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Drops the pending context and reopens the sheet if a target is still offered, so the cashier
    /// can try again.
    /// </summary>
    public void Cancelled()
    {
        _cardCtx = null;
        if (State.Value.Target != null) State.Value = State.Value with { Open = true };
    }

    void Applied(TipAfterTarget t, double amount)
    {
        var (target, _, busy) = State.Value;
        // Added grows only when the state still targets the same order, for example 2.10 plus 1.05
        // gives 3.15. A different target is kept unchanged, and so is Busy.
        var closing = target is { OrderId: var id } && id == t.OrderId ? target with { Added = Math.Round(target.Added + amount, 2, MidpointRounding.AwayFromZero) } : target;
        State.Value = new TipAfterUiState(closing, Open: false, busy);
        _session.ShowFlash(PosAppStrings.TipAfterDone + ": " + Garvora.Orders.Logic.OrderDisplay.FormatPrice(amount, t.Currency));
    }

    void Failed(Exception? e, string? reason)
    {
        if (e != null) _session.Log.Error("tip-after", "чаевые после оплаты", e);
        // "other_shift" has its own text, and any other rejection reason shows the not-paid text.
        _session.ShowFlash(reason switch
        {
            null => PosAppStrings.PosSaveError,
            "other_shift" => PosAppStrings.TipAfterOtherShift,
            _ => PosAppStrings.TipAfterNotPaid
        });
    }

    void SetBusy(bool busy) => State.Value = State.Value with { Busy = busy };
}
