/*
 * Tops up or issues a gift card at the till and reports the outcome through state cells.
 * ResolveAsync looks the card up and leaves Ui at the Resolved step. CommitAsync or SubmitAsync
 * then stores the pending operation in _op with a fresh operation id, and RunAsync either records
 * it in the cloud directly or hands a charge to the card model, which calls back ApprovedAsync or
 * Cancelled. RecordAsync and Fail end each path by setting Result and clearing Busy. When the
 * guest's card was already charged, Fail keeps _op so Retry can record it again under the same
 * operation id.
 */
using Garvora.Device;
using Garvora.Money;
using Garvora.Pos.Card;
using Garvora.Pos.Money;
using Garvora.Pos.Money.GiftCardLoad;

namespace Garvora.Pos.App.Session;

/// <summary>
/// Итог пополнения: пополнено или выпущено (последние цифры, остаток, операция уже была записана) либо не записано
/// (сообщение; Keep — карта гостя уже списана, запись надо повторить, не теряя оплату).
/// </summary>
public abstract record GiftCardLoadResultView(string? Kind = null, string Last4 = "", long BalanceMinor = 0, bool Duplicate = false)
{
    public sealed record Success(string SuccessKind, string SuccessLast4, long SuccessBalanceMinor, bool WasDuplicate)
        : GiftCardLoadResultView(SuccessKind, SuccessLast4, SuccessBalanceMinor, WasDuplicate);
    /// <summary>
    /// The base parameters stay at their defaults; only Message and Keep carry meaning. Keep is
    /// true only when the guest's card was charged, and then _op is kept for Retry.
    /// </summary>
    public sealed record Failed(string Message, bool Keep) : GiftCardLoadResultView;
}

/// <summary>
/// Пополнение подарочной карты на кассе: проверка карты по номеру, оплата наличными (внесение в смену) или картой через
/// терминал моста, запись пополнения в облаке одной операцией (повтор не пополняет второй раз).
/// </summary>
public sealed class PosGiftCardLoadModel : ICardChargeOwner
{
    readonly PosSession _session;
    readonly PosShiftModel _shift;
    readonly PosCardModel _card;
    // Операция пополнения: карта, режим, сумма, способ; карта списана — запись ждёт повтора.
    (string Code, GiftCardLoadMode Mode, long Minor, string Method, string OpId)? _op;

    public PosGiftCardLoadModel(PosSession session, PosShiftModel shift, PosCardModel card, PosOperatorModel op)
    {
        _session = session;
        _shift = shift;
        _card = card;
    }

    public StateCell<GiftCardLoadUi> Ui { get; } = new(new GiftCardLoadUi());
    public StateCell<bool> Busy { get; } = new(false);
    public StateCell<GiftCardLoadResultView?> Result { get; } = new(null);

    /// <summary>Спросить кассира о повторе (вид ошибки, номер, сообщение, подпись кнопки); true — повторить.</summary>
    public Func<string, string, string, string, Task<bool>>? AskRetry { get; set; }

    PosGiftCardLoadTexts T => PosGiftCardLoadTexts.ForLocale(_session.Locale);
    /// <summary>
    /// The taking screen's location wins over the session's current one; with neither, lookup, card
    /// charge and recording all stop.
    /// </summary>
    string? Location => _session.Controller.Taking.Value.Location?.Id ?? _session.CurrentLocation?.Id;

    public void Reset()
    {
        // Ignored while busy, so a charge or save in flight keeps its operation and result.
        if (Busy.Value) return;
        _op = null;
        Ui.Value = new GiftCardLoadUi();
        Result.Value = null;
    }

    /// <summary>Проверяет карту; null — проверить не удалось.</summary>
    public async Task<(string Code, GiftCardLoadMode Mode)?> ResolveAsync(string raw, CancellationToken ct)
    {
        var code = PosGiftCardLoad.Normalize(raw);
        // A malformed number is reported as blocked without a lookup and without touching Ui.
        if (!PosGiftCardLoad.IsCardNumber(code))
            return (code, new GiftCardLoadMode.Blocked("invalid"));
        if (Location is not { } loc) return null;
        try
        {
            var mode = await PosGiftCardLoad.LookupAsync(_session.StaffApi.PostAsync, loc, code, ct);
            // A mode without Kind resets Ui to its default, which CommitAsync then refuses;
            // otherwise Ui moves to Resolved with the code and mode that CommitAsync reads back.
            Ui.Value = mode.Kind is null ? new GiftCardLoadUi() : new GiftCardLoadUi(GiftCardLoadStep.Resolved, code, mode);
            return (code, mode);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _session.Log.Warn("giftcardLoad", "проверка карты", ex);
            return null;
        }
    }

    /// <summary>Пополнение проверенной карты на сумму выбранным способом.</summary>
    public Task CommitAsync(string method, MinorAmount amount, CancellationToken ct)
    {
        // Work starts only for a Resolved Ui with a code and a mode Kind, a positive amount and
        // nothing in flight; anything else returns quietly.
        if (Busy.Value || Ui.Value is not { Step: GiftCardLoadStep.Resolved, Code: { } code, Mode: { Kind: not null } mode } || amount.Value <= 0)
            return Task.CompletedTask;
        // The operation id is gcload_ plus the first 12 of the 32 hex digits of a new Guid. It
        // goes to the terminal as the charge's order id and to the cloud save, and Retry reuses
        // it.
        _op = (code, mode, amount.Value, method, "gcload_" + Guid.NewGuid().ToString("N")[..12]);
        return RunAsync();
    }

    /// <summary>Пополнение по номеру из окна проверки (сумма в единицах валюты).</summary>
    public Task SubmitAsync(string kind, string number, double amount, string method)
    {
        // The dialog's number and kind must still match the resolved card, else nothing happens.
        if (Ui.Value.Code != number || Ui.Value.Mode?.Kind != kind) return Task.CompletedTask;
        // Units become minor units, rounded half away from zero; for example, 25.5 gives 2550.
        return CommitAsync(method, new MinorAmount((long)Math.Round(amount * 100, MidpointRounding.AwayFromZero)), default);
    }

    /// <summary>Карта гостя списана, а запись не прошла: спрашиваем о повторе и пишем той же операцией.</summary>
    public void Retry()
    {
        if (_op is not { } op || Busy.Value) return;
        // The question and the repeated save run on the thread pool; without AskRetry the save is
        // repeated without asking.
        _ = Task.Run(async () =>
        {
            var ask = AskRetry;
            if (ask is not null && !await ask("external", PosGiftCardLoad.Mask(op.Code), T.SaveFailed, T.ChargedRetry))
            {
                Result.Value = new GiftCardLoadResultView.Failed(T.SaveFailed, false);
                return;
            }
            await RecordAsync(op, charged: true);
        });
    }

    async Task RunAsync()
    {
        if (_op is not { } op) return;
        SetBusy(true);
        // Any method other than card is recorded straight away, and a failed save then drops the
        // operation because nothing was charged.
        if (op.Method != "card")
        {
            await RecordAsync(op, charged: false);
            return;
        }
        if (_card.Terminal.Value is not { } info || Location is not { } loc)
        {
            Fail(T.NoTerminal, false);
            return;
        }
        // The operation id goes in as the request's order id, which ApprovedAsync later compares.
        // Busy stays on while the terminal works.
        var request = new CardChargeRequest(loc, op.OpId, null, op.Minor, _session.CurrencyOf(loc).ToUpperInvariant(), PosCardModel.Label(info),
            info.Vendor ?? PosCardModel.Label(info), PosGiftCardLoad.Mask(op.Code), ReaderTipRequest.Off);
        // Charge returning false means the terminal did not take the request.
        if (!_card.Charge(request, this)) Fail(T.CardDeclined, false);
    }

    public async Task<bool> ApprovedAsync(CardChargeRequest request, string opId, CardTerminalPayment payment, ReaderTip readerTip)
    {
        // An approval for any other operation is ignored, so a stale terminal callback records
        // nothing here.
        if (_op is not { } op || op.OpId != request.OrderId) return false;
        return await RecordAsync(op, charged: true);
    }

    public void Cancelled() => Fail(T.CardDeclined, false);

    async Task<bool> RecordAsync((string Code, GiftCardLoadMode Mode, long Minor, string Method, string OpId) op, bool charged)
    {
        if (Location is not { } loc) return false;
        SetBusy(true);
        try
        {
            if (await PosGiftCardLoad.LoadAsync(_session.StaffApi.PostAsync, loc, op.Code, op.Minor, op.Method, op.OpId, _session.Life)
                is not var (balance, duplicate))
            {
                // LoadAsync giving no balance is shown with the expired text; keep follows
                // charged, so a charged guest can still be retried.
                Fail(PosGiftCardLoad.BlockedText(T, "expired"), charged);
                return false;
            }
            // Cash goes into the open shift as a pay-in of Minor/100 units; for example, 2550
            // becomes 25.5. A duplicate save skips it so the cash is not counted twice, and
            // without an open shift nothing is moved.
            if (op.Method == "cash" && !duplicate && _shift.State.Value.Current is not null)
                await _shift.MovementAsync(Pos.Money.CashMovementType.PayIn, op.Minor / 100d, T.Title + " " + PosGiftCardLoad.Mask(op.Code),
                    new SupplierPayout(null, null, "giftcard", null), false);
            _op = null;
            Ui.Value = Ui.Value with { Step = GiftCardLoadStep.Success };
            // Last4 is the code's final four characters, or the whole code when it is shorter.
            Result.Value = new GiftCardLoadResultView.Success(op.Mode.Kind!, op.Code.Length >= 4 ? op.Code[^4..] : op.Code, balance, duplicate);
            SetBusy(false);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _session.Log.Warn("giftcardLoad", "пополнение не записано", ex);
            Fail(T.SaveFailed, charged);
            return false;
        }
    }

    void Fail(string message, bool keep)
    {
        if (!keep) _op = null;
        // Step falls back to Resolved when a mode is known, so the same card can be tried again;
        // otherwise it returns to Idle.
        Ui.Value = Ui.Value with { Step = Ui.Value.Mode is null ? GiftCardLoadStep.Idle : GiftCardLoadStep.Resolved };
        SetBusy(false);
        Result.Value = new GiftCardLoadResultView.Failed(message, keep);
    }

    void SetBusy(bool busy)
    {
        // Only turning busy on sets the step; callers set the final step themselves before turning
        // it off.
        if (busy) Ui.Value = Ui.Value with { Step = GiftCardLoadStep.Busy };
        Busy.Value = busy;
    }
}
