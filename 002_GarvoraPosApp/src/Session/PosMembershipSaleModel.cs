/*
 * Sells a membership at the register. PrepareAsync picks the location, refreshes the shift once if
 * none is open, and returns location, currency and shift id. SellAsync splits the price into cash
 * and card parts. A cash-only sale is issued at once; otherwise it stores a pending sale, hands a
 * charge request to the card model with itself as owner, and waits on a task that ApprovedAsync or
 * Cancelled completes. IssueAsync records the sale in the cloud, books the cash part into the
 * shift and raises Done.
 */
using System.Text.Json.Nodes;
using Garvora.Pos.Card;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Membership;

namespace Garvora.Pos.App.Session;

/// <summary>
/// Продажа абонемента на кассе: нужна открытая смена; планы точки из облака; оплата наличными (внесение в смену) или
/// картой через терминал моста; выдача в облаке одной операцией. Карта списана, а выдача не прошла — AskRetry, повтор той
/// же операцией. Done — выданный абонемент (код показывается один раз).
/// </summary>
public sealed class PosMembershipSaleModel : ICardChargeOwner
{
    readonly PosSession _session;
    readonly PosShiftModel _shift;
    readonly PosCardModel _card;
    // Продажа картой, ждущая ответа терминала.
    (string Loc, MembershipSaleDraft Draft, MembershipSplit Split, string OpId, TaskCompletionSource<bool> Sold)? _pending;

    public PosMembershipSaleModel(PosSession session, PosShiftModel shift, PosCardModel card, PosOperatorModel op)
    {
        _session = session;
        _shift = shift;
        _card = card;
    }

    public PosMembershipSaleTexts T => PosMembershipSaleTexts.ForLocale(_session.Locale);
    public bool Busy { get; private set; }
    /// <summary>
    /// Asked only after a card payment went through and issuing failed; true retries with the same
    /// operation id, while false or no handler ends with the SaveFailed flash.
    /// </summary>
    public Func<Task<bool>>? AskRetry { get; set; }
    public event Action<MembershipSaleDone>? Done;

    /// <summary>Точка, валюта и открытая смена; продавать нельзя — сказано почему и null.</summary>
    public async Task<(string Location, string Currency, string ShiftId)?> PrepareAsync()
    {
        // The order-taking location wins over the session's current one; with no id known, null is
        // returned without a flash.
        if ((_session.Controller.Taking.Value.Location ?? _session.CurrentLocation)?.Id is not { } loc) return null;
        // The cloud is asked only when the cached state shows no open shift.
        if (_shift.State.Value.Current is not { IsOpen: true })
            await _shift.RefreshAsync();
        if (_shift.State.Value.Current is not { IsOpen: true } shift)
        {
            _session.ShowFlash(T.NoShift);
            return null;
        }
        return (loc, _session.CurrencyOf(loc), shift.Id);
    }

    public void Reset()
    {
        // Ignored while a sale is running, so a pending card charge can still be matched by its
        // callback.
        if (Busy) return;
        _pending = null;
    }

    public Task<IReadOnlyList<MembershipPlan>> LoadPlansAsync(string loc) => PosMembershipSale.PlansAsync(_session.StaffApi.PostAsync, loc, _session.Life);

    /// <summary>Продаёт абонемент; true — выдан (Done уже сообщён), false — окно остаётся открытым.</summary>
    public async Task<bool> SellAsync(string loc, string currency, MembershipSaleDraft draft)
    {
        // Split gives null for a draft it can't divide; Busy is then never set.
        if (Busy || PosMembershipSale.Split(draft.Tender, draft.PriceMinor, draft.SplitCashMinor, out _) is not { } split) return false;
        Busy = true;
        // The same id goes to the terminal as the request's OrderId and to every issue attempt,
        // retries included.
        var opId = "mbs_" + Guid.NewGuid().ToString("N")[..12];
        try
        {
            if (split.CardMinor == 0) return await IssueAsync(loc, draft, split, opId, null);
            if (_card.Terminal.Value is not { } info)
            {
                _session.ShowFlash(T.NoTerminal);
                return false;
            }
            // Continuations run asynchronously, so the terminal callback that completes this task
            // doesn't run the rest of SellAsync inline.
            var sold = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Set before Charge because the approval callback finds the sale through it.
            _pending = (loc, draft, split, opId, sold);
            var request = new CardChargeRequest(loc, opId, null, split.CardMinor, currency.ToUpperInvariant(), PosCardModel.Label(info),
                info.Vendor ?? PosCardModel.Label(info), draft.PlanName, ReaderTipRequest.Off);
            if (!_card.Charge(request, this))
            {
                _pending = null;
                _session.ShowFlash(T.CardDeclined);
                return false;
            }
            // Busy stays true until ApprovedAsync or Cancelled completes this task.
            return await sold.Task;
        }
        finally
        {
            Busy = false;
        }
    }

    public async Task<bool> ApprovedAsync(CardChargeRequest request, string opId, CardTerminalPayment payment, ReaderTip readerTip)
    {
        // Callbacks for any other charge are ignored: the request's OrderId must equal the pending
        // operation id.
        if (_pending is not { } p || p.OpId != request.OrderId) return false;
        // Cleared before issuing, so a later Cancelled can't complete this sale with false.
        _pending = null;
        var ok = await IssueAsync(p.Loc, p.Draft, p.Split, p.OpId, payment.ToJson());
        p.Sold.TrySetResult(ok);
        return ok;
    }

    public void Cancelled()
    {
        var p = _pending;
        _pending = null;
        p?.Sold.TrySetResult(false);
    }

    /// <summary>Выдача в облаке; после списания карты ошибка выдачи спрашивает о повторе (та же операция).</summary>
    async Task<bool> IssueAsync(string loc, MembershipSaleDraft draft, MembershipSplit split, string opId, JsonObject? card)
    {
        while (true)
        {
            try
            {
                var done = await PosMembershipSale.SellAsync(_session.StaffApi.PostAsync, loc, draft, split, card, opId, _session.Life);
                // Runs only after the cloud sale succeeded, and the cash part is booked only if
                // the shift is still open.
                if (split.CashMinor > 0 && _shift.State.Value.Current is { IsOpen: true })
                    await _shift.MovementAsync(CashMovementType.PayIn, split.CashMinor / 100d, T.Title + ": " + draft.PlanName,
                        new SupplierPayout(null, null, "membership", null), false);
                Done?.Invoke(done);
                return true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _session.Log.Warn("membership", "абонемент не выдан", ex);
                // A cash-only sale (card is null) never offers a retry.
                if (card is null || AskRetry is not { } ask || !await ask())
                {
                    _session.ShowFlash(T.SaveFailed);
                    return false;
                }
            }
        }
    }
}
