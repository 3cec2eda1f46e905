/*
 * Runs the school-payment sheet at the register, keeping it as an immutable SchoolPayUi record in
 * State that is replaced through with-expressions, with null meaning the sheet is closed. A search
 * leads to opening a family account, and PayAsync then splits the tender: cash-only payments are
 * recorded at once, while card payments go to the terminal with this object as owner and continue
 * in ApprovedAsync or Cancelled. If the cloud write fails after a card was charged, the operation
 * is kept so RetryChargedAsync can record it again without a second charge. Cash parts are posted
 * as shift movements, and the Busy flag keeps operations from overlapping.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Device;
using Garvora.Pos.Card;
using Garvora.Pos.Money;
using Garvora.Pos.Service.School;

namespace Garvora.Pos.App.Session;

/// <summary>
/// Школьная оплата на кассе: поиск семьи, оплата счёта или аванса (наличные, карта через терминал моста, наличные +
/// карта), возврат по оплате не больше остатка. Записи ведёт облако (<see cref="SchoolPosClient"/>); наличные
/// записываются внесением в смену. Чеки ККТ по школьной оплате эта касса не пробивает (итог это говорит).
/// Состояние null — лист закрыт.
/// </summary>
public sealed class PosSchoolPayModel : ICardChargeOwner
{
    readonly PosSession _session;
    readonly PosShiftModel _shift;
    readonly PosCardModel _card;
    readonly SchoolPosClient _client;
    // Оплата с картой, ждущая ответа терминала; после одобрения — данные терминала для повтора записи.
    (SchoolPosDraft Draft, SchoolPosSplit Split, string OpId)? _pending;
    (SchoolPosDraft Draft, SchoolPosSplit Split, string OpId, JsonObject Card)? _charged;

    public PosSchoolPayModel(PosSession session, PosShiftModel shift, PosCardModel card, PosOperatorModel op)
    {
        _session = session;
        _shift = shift;
        _card = card;
        // The client sends its requests through the staff API's PostAsync.
        _client = new SchoolPosClient(session.StaffApi.PostAsync);
    }

    /// <summary>
    /// The texts are looked up again on each access from the session's current locale.
    /// </summary>
    public PosSchoolPayTexts T => PosSchoolPayTexts.ForLocale(_session.Locale);
    public StateCell<SchoolPayUi?> State { get; } = new(null);
    /// <summary>
    /// This is true while a card payment waits for the terminal's answer or the card flow is busy,
    /// and Dismiss refuses to close in either case.
    /// </summary>
    public bool CardBusy => _pending is not null || _card.Flow.Busy;

    /// <summary>
    /// Minor units are divided by 100, and the pattern drops trailing zeros; under en-US, 123450
    /// with "EUR" gives "1,234.5 EUR" and 1500 with an empty currency gives "15".
    /// </summary>
    public static string Money(long minor, string currency) =>
        (minor / 100m).ToString("#,0.##", CultureInfo.CurrentCulture) + (string.IsNullOrEmpty(currency) ? "" : " " + currency);

    /// <summary>
    /// The location being taken on the controller wins, and the session's current location is the
    /// fallback; null blocks opening, searching, card payment and refunds.
    /// </summary>
    string? Location => _session.Controller.Taking.Value.Location?.Id ?? _session.CurrentLocation?.Id;

    public void Open()
    {
        // Opening again while open does nothing, and the currency is fixed here for the life of
        // the sheet.
        if (State.Value is not null || Location is not { } loc) return;
        State.Value = new SchoolPayUi { Currency = _session.CurrencyOf(loc) };
    }

    public void Dismiss()
    {
        // Closing also clears the data kept for retrying an already-charged payment.
        if (State.Value is { Busy: true } || CardBusy) return;
        _charged = null;
        State.Value = null;
    }

    /// <summary>
    /// Resets the sheet after a finished operation to a fresh state that keeps only the currency.
    /// </summary>
    public void FinishDone() => State.Update(s => s is null ? null : new SchoolPayUi { Currency = s.Currency });

    public void OtherFamily() => State.Update(s => s is null || s.Busy ? s : s with { Account = null, Error = null, ChargedRetry = false });

    public async Task SearchAsync(string query)
    {
        // A blank or whitespace query, a running search, a busy sheet or a missing location makes
        // this return without any change.
        if (State.Value is not { Searching: false, Busy: false } ui || Location is not { } loc || query.Trim().Length == 0) return;
        // Earlier results and the open account are cleared first, and the trimmed query is kept in
        // Searched so it can later be passed to AccountAsync.
        State.Value = ui with { Searching = true, LookupError = null, Searched = query.Trim(), Families = null, Account = null, Error = null };
        try
        {
            var (families, total) = await _client.SearchAsync(loc, query, ui.NumberOnly, _session.Life);
            // Each update keeps null as null, so a sheet closed during the await stays closed.
            State.Update(s => s is null ? null : s with
            {
                Searching = false, Families = families, FamiliesTotal = total,
                LookupError = families.Count == 0 ? T.NotFound : null,
            });
            // A single match opens that family's account directly.
            if (families.Count == 1) await OpenFamilyAsync(families[0].AccountId);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _session.Log.Warn("schoolPay", "поиск семьи", ex);
            State.Update(s => s is null ? null : s with { Searching = false, LookupError = T.LookupFailed });
        }
    }

    public async Task OpenFamilyAsync(string accountId)
    {
        if (State.Value is not { } ui || Location is not { } loc) return;
        // Searching is reused as the loading flag while the account is fetched.
        State.Value = ui with { Searching = true, LookupError = null };
        try
        {
            var acc = await _client.AccountAsync(loc, accountId, ui.Searched, _session.Life);
            State.Update(s => s is null ? null : s with { Searching = false, Account = acc, Error = null, ChargedRetry = false });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _session.Log.Warn("schoolPay", "счёт семьи", ex);
            State.Update(s => s is null ? null : s with { Searching = false, LookupError = T.LookupFailed });
        }
    }

    /// <summary>Оплата: наличные — сразу запись; с картой — сначала списание на терминале, запись после одобрения.</summary>
    public async Task PayAsync(SchoolPosDraft draft)
    {
        // If Split returns null, the call does nothing.
        if (State.Value is not { Busy: false } ui || PosSchoolPay.Split(draft.Tender, draft.AmountMinor) is not { } split) return;
        State.Value = ui with { Busy = true, Error = null, ChargedRetry = false };
        // The id is "school_" plus the first 12 hex digits of a GUID; it is the card request's
        // OrderId and the record's operation id, and ApprovedAsync matches on it.
        var opId = "school_" + Guid.NewGuid().ToString("N")[..12];
        if (split.CardMinor == 0)
        {
            await RecordPayAsync(draft, split, opId, null);
            return;
        }
        // When there is no terminal, this fails before anything is pending.
        if (_card.Terminal.Value is not { } info || Location is not { } loc)
        {
            Failed(T.NoTerminal);
            return;
        }
        // The pending entry is set before Charge so the terminal callback can find it.
        _pending = (draft, split, opId);
        var request = new CardChargeRequest(loc, opId, null, split.CardMinor, ui.Currency.ToUpperInvariant(), PosCardModel.Label(info),
            info.Vendor ?? PosCardModel.Label(info), draft.AccountLabel, ReaderTipRequest.Off);
        // When Charge returns false no callback will come, so the pending entry is cleared here.
        if (!_card.Charge(request, this))
        {
            _pending = null;
            Failed(T.CardDeclined);
        }
    }

    public async Task<bool> ApprovedAsync(CardChargeRequest request, string opId, CardTerminalPayment payment, ReaderTip readerTip)
    {
        // An approval is ignored when nothing is pending or its OrderId names another operation.
        if (_pending is not { } p || p.OpId != request.OrderId) return false;
        _pending = null;
        // The terminal's payment JSON goes with the record as card data.
        return await RecordPayAsync(p.Draft, p.Split, p.OpId, payment.ToJson());
    }

    public void Cancelled()
    {
        _pending = null;
        Failed(T.CardDeclined);
    }

    /// <summary>Повтор записи оплаты, когда карта уже списана: та же операция, без нового списания.</summary>
    public async Task RetryChargedAsync()
    {
        // The retry reuses the stored opId and card data, so no new charge is made.
        if (_charged is not { } c || State.Value is not { Busy: false } ui) return;
        State.Value = ui with { Busy = true, Error = null };
        await RecordPayAsync(c.Draft, c.Split, c.OpId, c.Card);
    }

    public async Task RefundAsync(SchoolPosRefundDraft draft, string reason)
    {
        // A refund needs an open account that is not busy.
        if (State.Value is not { Busy: false, Account: { } acc } ui || Location is not { } loc) return;
        var pay = acc.Payments?.FirstOrDefault(p => p.Target == draft.Target);
        // The refund must match a payment by Target and be more than zero and at most that
        // payment's RefundableMinor; otherwise it is silently ignored.
        if (pay is null || draft.AmountMinor <= 0 || draft.AmountMinor > pay.RefundableMinor) return;
        State.Value = ui with { Busy = true, Error = null };
        try
        {
            var after = await _client.RefundAsync(loc, draft, reason, "school_" + Guid.NewGuid().ToString("N")[..12], _session.Life);
            // A cash refund is paid out of the shift only after the cloud has recorded it, and a
            // failed payout is reported through MovementFailed, not as an error.
            var movementFailed = draft.Method == "cash" && !await CashAsync(CashMovementType.PayOut, draft.AmountMinor, draft.AccountLabel);
            Finish(after, new SchoolPosDone("refund", draft.AccountLabel, pay.InvoiceNumber, draft.AmountMinor)
                { FiscalUnsupported = true, MovementFailed = movementFailed });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _session.Log.Warn("schoolPay", "возврат не записан", ex);
            Failed(T.SaveFailed);
        }
    }

    async Task<bool> RecordPayAsync(SchoolPosDraft draft, SchoolPosSplit split, string opId, JsonObject? card)
    {
        if (Location is not { } loc) return false;
        // The invoice number is read before the await, for the summary shown when the payment is
        // done.
        var invoice = State.Value?.Account?.Invoices.FirstOrDefault(i => i.Ref == draft.InvoiceRef)?.Number;
        try
        {
            var after = await _client.PayAsync(loc, draft, split, card, opId, _session.Life);
            // After a successful write there is nothing left to retry.
            _charged = null;
            // Only the cash part is paid into the shift; for example, a split with CashMinor 5000
            // posts 50 in major units.
            var movementFailed = split.CashMinor > 0 && !await CashAsync(CashMovementType.PayIn, split.CashMinor, draft.AccountLabel);
            Finish(after, new SchoolPosDone("payment", draft.AccountLabel, invoice, draft.AmountMinor)
                { FiscalUnsupported = true, MovementFailed = movementFailed });
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _session.Log.Warn("schoolPay", "оплата не записана", ex);
            // If the card was charged, the operation is kept for RetryChargedAsync and
            // ChargedRetry is set; if not, a plain failure is shown.
            if (card is not null)
            {
                _charged = (draft, split, opId, card);
                State.Update(s => s is null ? null : s with { Busy = false, Error = T.SaveFailed, ChargedRetry = true });
            }
            else Failed(T.SaveFailed);
            return false;
        }
    }

    /// <summary>Наличные школьной оплаты — внесение (возврат — выплата) в открытую смену; false — не записано.</summary>
    async Task<bool> CashAsync(CashMovementType type, long minor, string label)
    {
        // With no open shift the movement is skipped and reported as not written.
        if (_shift.State.Value.Current is null) return false;
        await _shift.MovementAsync(type, minor / 100d, T.Title + ": " + label, new SupplierPayout(null, null, "school", null), false);
        // Success is judged from the shift's Error state after the movement.
        return _shift.State.Value.Error is null;
    }

    void Finish(SchoolPosAccount after, SchoolPosDone done) =>
        State.Update(s => s is null ? null : s with { Busy = false, Account = after, Done = done, Error = null, ChargedRetry = false });

    void Failed(string error) => State.Update(s => s is null ? null : s with { Busy = false, Error = error });
}
