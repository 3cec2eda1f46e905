/*
 * Runs two sales made outside an order, paying off a guest's debt and selling a gift card, each on
 * a sheet held as a nullable StateCell where null means closed. The confirm methods validate, set
 * Busy and go through PayThenAsync. Non-card methods record in the cloud at once. A card payment
 * stores the recording in _onCard and starts a terminal charge with this object as owner, then
 * ApprovedAsync runs the recording or Cancelled drops it. After a cloud record, cash amounts are
 * added as a pay-in to the shift PosShiftModel holds open.
 */
using System.Globalization;
using Garvora.Device;
using Garvora.Pos.App.Strings;
using Garvora.Pos.Card;
using Garvora.Pos.Money;

namespace Garvora.Pos.App.Session;

/// <summary>Выпущенный сертификат на листе продажи: код показывается один раз.</summary>
public sealed record IssuedGiftCardView(string Code, double Amount, bool Emailed);

/// <summary>Лист погашения долга: должники точки (null — ещё не прочитаны), валюта, чтение и запрос в работе, ошибка.</summary>
public sealed record DebtRepayUi
{
    /// <summary>
    /// Null until the first debtor load finishes.
    /// </summary>
    public IReadOnlyList<DebtBalance>? Debtors { get; init; }
    public string Currency { get; init; } = "";
    public bool Loading { get; init; }
    public bool Busy { get; init; }
    public string? Error { get; init; }
}

/// <summary>Лист продажи сертификата: точка и валюта, запрос в работе, ошибка, выпущенная карта.</summary>
public sealed record GiftCardSaleUi
{
    public string LocationId { get; init; } = "";
    public string Currency { get; init; } = "";
    public bool Busy { get; init; }
    public string? Error { get; init; }
    public IssuedGiftCardView? Issued { get; init; }
}

/// <summary>
/// Продажи вне заказа: погашение долга гостя и продажа подарочного сертификата. Деньги проводит облако
/// (<see cref="StoredValueSale"/>); картой — сначала списание на терминале моста, потом запись в облаке.
/// Состояние листа null — лист закрыт.
/// </summary>
public sealed class PosStandaloneSale : ICardChargeOwner
{
    readonly StoredValueSale _api;
    readonly PosCardModel _card;
    readonly PosShiftModel _shift;
    // Безналичная заявка ждёт ответа терминала: что записать в облаке после одобрения.
    Func<string, Task>? _onCard;

    public PosStandaloneSale(PosSession session, PosCardModel card, PosShiftModel shift)
    {
        Session = session;
        _card = card;
        _shift = shift;
        _api = new StoredValueSale(session.StaffApi);
    }

    public PosSession Session { get; }
    public StateCell<DebtRepayUi?> DebtRepay { get; } = new(null);
    public StateCell<GiftCardSaleUi?> GiftCardSale { get; } = new(null);

    /// <summary>Идёт списание на терминале: лист не закрыть под ним.</summary>
    public bool CardBusy => _onCard is not null || _card.Flow.Busy;

    /// <summary>Сумма погашения: больше нуля и не больше долга; null — можно гасить.</summary>
    public static string? RepayError(double amount, double balance) =>
        !(amount > 0) ? PosAppStrings.StoredValueGcSaleAmountRequired
        : amount > balance + 0.005 ? PosAppStrings.StoredValueDebtRepayOverBalance(balance.ToString("0.##", CultureInfo.InvariantCulture))
        : null;

    public async Task OpenDebtRepayAsync()
    {
        // A busy sheet is not reopened; a new sheet starts in Loading with the location's
        // currency.
        if (Location() is not { } loc || DebtRepay.Value?.Busy == true) return;
        // The new sheet replaces any earlier one, including its debtors and error.
        DebtRepay.Value = new DebtRepayUi { Currency = Session.CurrencyOf(loc), Loading = true };
        await LoadDebtorsAsync(loc, null);
    }

    public void DismissDebtRepay()
    {
        if (DebtRepay.Value is { Busy: true } || CardBusy) return;
        DebtRepay.Value = null;
    }

    public async Task ConfirmDebtRepayAsync(DebtGuest guest, double amount, string method)
    {
        if (DebtRepay.Value is not { Busy: false } ui || Location() is not { } loc) return;
        // The balance is the loaded debtor with the same phone; an unknown guest counts as 0, so
        // every positive amount is rejected as over balance. RepayError allows 0.005 above the
        // balance: 100.004 against 100 passes, 100.01 fails.
        if (RepayError(amount, ui.Debtors?.FirstOrDefault(d => d.Phone == guest.Phone)?.Balance ?? 0) is { } local)
        {
            DebtRepay.Value = ui with { Error = local };
            return;
        }
        // Busy blocks a second confirm and closing the sheet until PayThenAsync reports back.
        DebtRepay.Value = ui with { Busy = true, Error = null };
        await PayThenAsync(loc, amount, method, ui.Currency, async m =>
        {
            try
            {
                // Each confirm makes a new operation id, so a retry after failure is a separate
                // operation.
                await _api.RepayAsync(loc, guest, amount, m, NewOpId("repay"), Session.Life);
                await CashInAsync(m, amount, PosAppStrings.StoredValueDebtRepayTitle + ": " + (guest.Name ?? guest.Phone), "debt");
                Session.ShowFlash(PosAppStrings.StoredValueDebtRepayConfirm + ": " + amount.ToString("0.##", CultureInfo.InvariantCulture));
                DebtRepay.Value = null;
            }
            catch (DebtRepayRefused refused)
            {
                // On refusal, debtors are reloaded and the cloud's balance is shown;
                // LoadDebtorsAsync also clears Busy.
                await LoadDebtorsAsync(loc, PosAppStrings.StoredValueDebtRepayOverBalance(refused.Balance.ToString("0.##", CultureInfo.InvariantCulture)));
            }
        }, e => DebtRepay.Update(s => s is null ? null : s with { Busy = false, Error = e ?? PosAppStrings.StoredValueDebtRepayError }));
    }

    public Task OpenGiftCardSaleAsync()
    {
        if (Location() is { } loc && GiftCardSale.Value?.Busy != true)
            GiftCardSale.Value = new GiftCardSaleUi { LocationId = loc, Currency = Session.CurrencyOf(loc) };
        return Task.CompletedTask;
    }

    public void DismissGiftCardSale()
    {
        if (GiftCardSale.Value is { Busy: true } || CardBusy) return;
        GiftCardSale.Value = null;
    }

    public async Task ConfirmGiftCardSaleAsync(double amount, string method, string? email)
    {
        // A sheet that already issued a card cannot sell again, and a non-positive amount is
        // ignored without an error.
        if (GiftCardSale.Value is not { Busy: false, Issued: null } ui || !(amount > 0)) return;
        GiftCardSale.Value = ui with { Busy = true, Error = null };
        // The id is made once before payment, so the same id reaches the cloud whether the record
        // happens at once or after card approval.
        var opId = NewOpId("gc");
        await PayThenAsync(ui.LocationId, amount, method, ui.Currency, async m =>
        {
            var card = await _api.SellGiftCardAsync(ui.LocationId, amount, m, email, opId, Session.Life);
            await CashInAsync(m, amount, PosAppStrings.StoredValueGcSellTitle, "giftcard");
            // Built from the captured ui, which has no error, so the sheet shows only the issued
            // card with its code.
            GiftCardSale.Value = ui with { Busy = false, Issued = new IssuedGiftCardView(card.Code, card.Amount, card.Emailed) };
        }, e => GiftCardSale.Update(s => s is null ? null : s with { Busy = false, Error = e ?? PosAppStrings.StoredValueGcSaleError }));
    }

    public async Task<bool> ApprovedAsync(CardChargeRequest request, string opId, CardTerminalPayment payment, ReaderTip readerTip)
    {
        // Одобрение без ждущей заявки (отменена, уже записана) ничего не пишет.
        if (_onCard is not { } record) return false;
        // Cleared before awaiting, so a repeated approval finds nothing and records nothing twice.
        _onCard = null;
        // The cloud record always names the method "card" here, whatever was chosen on the sheet.
        await record("card");
        return true;
    }

    public void Cancelled()
    {
        // Both sheets are released, because only one card request can be outstanding at a time.
        _onCard = null;
        DebtRepay.Update(s => s is null ? null : s with { Busy = false });
        GiftCardSale.Update(s => s is null ? null : s with { Busy = false });
    }

    /// <summary>Наличные — сразу запись в облаке; карта — списание на терминале, запись после одобрения.</summary>
    async Task PayThenAsync(string loc, double amount, string method, string currency, Func<string, Task> record, Action<string?> failed)
    {
        try
        {
            // Every method other than "card" records immediately, with the method string passed on
            // unchanged.
            if (method != "card")
            {
                await record(method);
                return;
            }
            // Without a paired terminal there is nothing to charge, so the sheet gets the pairing
            // error.
            if (_card.Terminal.Value is not { } info)
            {
                failed(PosAppStrings.AppBridgeNotPaired);
                return;
            }
            // If the recording fails after the card was approved, the error is logged as a charged
            // payment with no cloud record, and the sheet gets its generic error.
            _onCard = async m =>
            {
                try { await record(m); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Session.Log.Warn("standaloneSale", "оплата картой прошла, запись в облаке — нет", ex);
                    failed(null);
                }
            };
            // Amount goes to minor units with rounding, which absorbs floating error: 19.99 * 100
            // is 1998.9999… and becomes 1999. The currency is upper-cased, and the reader asks for
            // no tip.
            var request = new CardChargeRequest(loc, NewOpId("sale"), null, (long)Math.Round(amount * 100, MidpointRounding.AwayFromZero),
                currency.ToUpperInvariant(), PosCardModel.Label(info), info.Vendor ?? PosCardModel.Label(info), "", ReaderTipRequest.Off);
            // A charge that does not start clears the pending recording and shows the generic
            // error.
            if (!_card.Charge(request, this))
            {
                _onCard = null;
                failed(null);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Failures before the charge starts, such as a cash record failing, land here;
            // cancellation passes through without clearing Busy.
            Session.Log.Warn("standaloneSale", "продажа не записана", ex);
            failed(null);
        }
    }

    /// <summary>Наличные, записанные в облаке, — внесение в открытую смену кассы (как у пополнения карты и абонемента).</summary>
    Task CashInAsync(string method, double amount, string reason, string category) =>
        method == "cash" && _shift.State.Value.Current is { IsOpen: true }
            ? _shift.MovementAsync(CashMovementType.PayIn, amount, reason, new SupplierPayout(null, null, category, null), false)
            : Task.CompletedTask;

    async Task LoadDebtorsAsync(string loc, string? error)
    {
        try
        {
            // An update on a closed sheet (null) does nothing, so a load that finishes after
            // dismissal is discarded.
            var debtors = await _api.DebtorsAsync(loc, Session.Life);
            DebtRepay.Update(s => s is null ? null : s with { Debtors = debtors, Loading = false, Busy = false, Error = error });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Session.Log.Warn("standaloneSale", "должники не прочитаны", ex);
            DebtRepay.Update(s => s is null ? null : s with { Loading = false, Busy = false, Error = PosAppStrings.StoredValueDebtRepayError });
        }
    }

    /// <summary>
    /// With no current location, the location chosen for the shift in preferences is used.
    /// </summary>
    string? Location() => Session.CurrentLocation?.Id ?? Session.Prefs.ShiftLocationId;

    /// <summary>
    /// For example "repay_" followed by the first 12 hex digits of a new GUID.
    /// </summary>
    static string NewOpId(string kind) => kind + "_" + Guid.NewGuid().ToString("N")[..12];
}
