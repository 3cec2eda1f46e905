/*
 * Runs the payment sheet for one order at a time and publishes everything it does through State, a
 * cell of immutable CheckoutUi copies. Open loads the order, quote and cash-rounding rule.
 * Gift-card and corporate lookups and redemptions write journal entries right away and mark them
 * applied. The Confirm and Pay entry points build Parts and pass them to PayAsync through Run,
 * which remembers the attempt for RetryAsync. PayAsync charges any terminal parts, adds the
 * stored-value redemptions, sends the fiscal receipt, holds the sale in the fiscal-first journal,
 * and then records the payment in the cloud. Dismiss writes entries that put the redeemed amounts
 * back.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Auth.Canon;
using Garvora.Core.Models;
using Garvora.Device;
using Garvora.Orders.Pay;
using Garvora.Pos.Card;
using Garvora.Pos.Money;
using Garvora.Pos.Money.FiscalFirst;
using Garvora.Pos.Money.StoredValue;
using Garvora.UI.Localization;

namespace Garvora.Pos.Host;

/// <summary>Заказ на листе оплаты: сам заказ, валюта точки, скидка за наличные (%), заказ без связи, строки для чека ККТ.</summary>
public sealed record PayingState(OrderSummary Order, string Currency, double CashDiscountPercent = 0, bool Offline = false, JsonArray? Items = null);

/// <summary>Выбор кассира при подтверждении: чаевые, способ, смена и её кассир, сколько дали наличными, надбавки.</summary>
public sealed record PayChoice(double Tip, string Method, string? ShiftId, string? CashierSub, double? Received, PosPayExtras? Extras = null);

/// <summary>Состояние оплаты: открыт ли лист, какой заказ платят, ход и итог оплаты, разделы способов.</summary>
public sealed partial record CheckoutUi
{
    /// <summary>
    /// Dismiss and CloseResult replace the state with a fresh CheckoutUi, which sets this back to
    /// false.
    /// </summary>
    public bool Open { get; init; }
    /// <summary>
    /// Set to null once a payment finishes or a training sale completes. PayAsync and the lookups
    /// do nothing while it is null.
    /// </summary>
    public PayingState? Paying { get; init; }
    /// <summary>
    /// Null means the method choice is shown. Sending makes PayAsync ignore further calls. Failed
    /// and Done carry the outcome.
    /// </summary>
    public PaymentProgress? Progress { get; init; }
    /// <summary>
    /// The Result fields describe a finished payment and are set together with a Done progress.
    /// </summary>
    public string ResultCurrency { get; init; } = "";
    /// <summary>
    /// The change due for a cash-only payment; it is 0 for every other method.
    /// </summary>
    public double ResultChange { get; init; }
    /// <summary>
    /// Copied from PayingState.Offline when the payment completes.
    /// </summary>
    public bool ResultOffline { get; init; }
    /// <summary>
    /// Set only by the training branch of PayAsync.
    /// </summary>
    public bool ResultTraining { get; init; }
    public bool ResultPaper { get; init; }
    /// <summary>Растёт при каждом новом открытии листа: форма сбрасывается.</summary>
    public int SheetKey { get; init; }
    /// <summary>
    /// Open replaces the state, so each new sheet starts these three sections empty.
    /// </summary>
    public GiftCardUiState GiftCard { get; init; } = new();
    public CorporateUiState Corporate { get; init; } = new();
    public DebtUiState Debt { get; init; } = new();
    /// <summary>
    /// Open fills this from Journal for the order, so a sale held in the fiscal-first journal
    /// appears again when its sheet is reopened.
    /// </summary>
    public FiscalFirstPending? FiscalFirst { get; init; }
}

/// <summary>
/// Оплата заказа: карта — через терминал моста (отказ оставляет заказ неоплаченным), затем чек на ККТ через мост,
/// затем оплата записывается на заказ в облаке, и облако закрывает оплаченный заказ. Долг гостя — с лимитом:
/// сверх лимита только после подтверждения, и только если сотрудник вправе его дать.
/// </summary>
public sealed partial class CheckoutHost
{
    /// <summary>Одна часть оплаты: способ, сумма (с чаевыми), чаевые, скидка за наличные, долг на гостя, списание из разбора,
    /// округление наличных (для чека).</summary>
    private sealed record Part(string Method, double Amount, double Tip, double Discount, bool Terminal, DebtGuest? Guest = null, PosPayExtras? Extras = null,
        CardTerminalPayment? Recovered = null, double Rounding = 0);

    private readonly OrderPaymentsApi _payments;
    private readonly PosFiscalChannel _fiscal;
    private readonly CardChargeFlow _card;
    /// <summary>
    /// Returns the location's debt limit in minor units and whether the current staff member may
    /// approve debt above it. DebtOpenAsync stores both for PayDebtAsync.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<(long? LimitMinor, bool CanApprove)>> _debtPolicy;
    /// <summary>
    /// Optional. When it is absent, LoadOpenShiftsAsync returns no shifts and stored-value payments
    /// are recorded without a shift.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<CashShiftRecord?>>? _currentShift;
    private readonly ReceiptContactArms? _contacts;
    /// <summary>
    /// The action RetryAsync repeats. Run sets it, the fiscal-first steps replace it, and Open
    /// clears it.
    /// </summary>
    private Func<Task>? _last;

    public CheckoutHost(OrderPaymentsApi payments, PosFiscalChannel fiscal, CardChargeFlow card,
        Func<string, CancellationToken, Task<(long? LimitMinor, bool CanApprove)>> debtPolicy,
        Func<string, CancellationToken, Task<CashShiftRecord?>>? currentShift = null, ReceiptContactArms? contacts = null)
    {
        _contacts = contacts;
        _currentShift = currentShift;
        _payments = payments;
        _fiscal = fiscal;
        _card = card;
        _debtPolicy = debtPolicy;
        // Терминал появился или пропал: лист оплаты показывает это сразу.
        card.Terminal.Changed += _ => State.Update(s => s);
    }

    /// <summary>
    /// Every change goes through Value or Update with a with-copy. Update(s =&gt; s) republishes
    /// the same state to force a redraw.
    /// </summary>
    public StateCell<CheckoutUi> State { get; } = new(new CheckoutUi());

    /// <summary>
    /// Set by Open. Quote layers gift and corporate redemptions and cash rounding on top of it
    /// without changing it.
    /// </summary>
    private PayQuote? _quote;
    /// <summary>
    /// Applied only to cash quotes; CashRoundingDownOnly also reads it.
    /// </summary>
    private PosCashRounding.Rule? _rounding;

    /// <summary>
    /// Счёт открытого заказа для способа оплаты; null — считаем по сумме заказа. Наличным — с округлением по правилу
    /// точки.
    /// </summary>
    public PayQuote? Quote(string method)
    {
        // With no open order there is nothing to adjust, so the stored quote is returned as it is.
        if (State.Value.Paying is not { } p) return _quote;
        var gift = GiftApplied();
        // Redeemed stored value counts as already paid. Example: order total 50 with no quote and
        // a 20 gift redemption gives PayQuote(50) with Paid 20; a quote already showing 5 paid
        // gives Paid 25.
        var quote = gift > 0 ? (_quote ?? new PayQuote(p.Order.TotalAmount)) with { Paid = CashTender.Round2((_quote?.Paid ?? 0) + gift) } : _quote;
        // Cards, debt and stored value get the quote without cash rounding.
        if (_rounding is not { } rule || method != "cash") return quote;
        return (quote ?? new PayQuote(p.Order.TotalAmount)) with { Rounding = rule };
    }

    /// <summary>Сколько уже списано с подарочных карт и корпоративного счёта в счёт этого заказа.</summary>
    private double GiftApplied() =>
        (State.Value.GiftCard.Applied.Sum(a => a.AppliedMinor) + (State.Value.Corporate.Applied?.RedeemedMinor ?? 0)) / 100d;

    /// <summary>
    /// Kept across sheets. Open refreshes it only for online orders, and a failed check leaves it
    /// as it was.
    /// </summary>
    private bool _corporateAvailable;

    /// <summary>У владельца заведены корпоративные счета (журнал счетов не пуст).</summary>
    public bool CorporateAvailable() => _corporateAvailable;

    /// <summary>Списание с корпоративного счёта в счёт открытого заказа; null — не списывали.</summary>
    public CorporateApplied? CorporateApplied() => State.Value.Corporate.Applied;

    /// <summary>
    /// Open starts this without awaiting it. The sheet redraws only when the flag actually changes.
    /// </summary>
    private async Task WarmCorporateAsync()
    {
        try
        {
            // Reads the whole corporate journal just to see whether it has any entries.
            var any = (await _payments.JournalAsync(CorporateJournal, default)).Count > 0;
            if (any == _corporateAvailable) return;
            _corporateAvailable = any;
            State.Update(s => s);
        }
        catch (HttpRequestException)
        {
        }
    }

    /// <summary>
    /// Корпоративный счёт по коду сотрудника: остаток по журналу счетов, дневной лимит — по сегодняшним списаниям.
    /// </summary>
    public async Task CorporateLookupAsync(string code, double tip)
    {
        // Clears the previous preview and suggestion before the lookup, so a failed lookup leaves
        // nothing stale.
        if (State.Value.Paying is not { } p) return;
        State.Update(s => s with { Corporate = s.Corporate with { Busy = true, Error = null, Preview = null, Suggested = null } });
        try
        {
            // All journal entries share one journal and are told apart by code. The entry that
            // carries employeeName is the account itself; the others are movements.
            var records = (await _payments.JournalAsync(CorporateJournal, default)).Where(r => (string?)r["code"] == code).ToList();
            if (records.FirstOrDefault(r => r["employeeName"] is not null) is not { } account)
            {
                State.Update(s => s with { Corporate = s.Corporate with { Busy = false, Error = Ru ? "Счёт не найден." : "Account not found." } });
                return;
            }
            // The balance is the sum of every amountMinor for this code, with top-ups positive and
            // redemptions negative.
            var balance = records.Sum(r => (long?)r["amountMinor"] ?? 0);
            var postpaid = (bool?)account["postpaid"] ?? false;
            // Uses the same local-date format that CorporateApplyAsync and Dismiss write into
            // "day", so today's entries can be matched.
            var today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Only negative movements count toward today's spending. Example: today's entries of
            // -300, -200 and +1000 give 500 spent.
            var spentToday = -records.Where(r => (string?)r["day"] == today).Sum(r => Math.Min(0, (long?)r["amountMinor"] ?? 0));
            // With a 2000 daily limit and 500 spent, 1500 remains. Without a limit, long.MaxValue
            // means no cap.
            var spendable = (long?)account["dailyLimitMinor"] is long limit ? Math.Max(0, limit - spentToday) : long.MaxValue;
            // Prepaid accounts are also capped by their non-negative balance. Postpaid accounts
            // can go below zero.
            if (!postpaid) spendable = Math.Min(spendable, Math.Max(0, balance));
            // Only a postpaid account with no daily limit reaches this point uncapped, so it is
            // offered the full amount due in minor units.
            if (spendable == long.MaxValue) spendable = (long)Math.Round(Figures(p, "corporate", tip).Payable * 100);
            var preview = new CorporatePreview((string?)account["accountId"] ?? code, code, (string?)account["employeeName"] ?? "",
                (string?)account["clientName"], balance, spendable, postpaid);
            // Suggested is the smaller of what the account can spend and the amount due. When
            // nothing can be spent, the preview is still shown together with an error.
            var due = Figures(p, "corporate", tip).Payable;
            State.Update(s => s with { Corporate = s.Corporate with
            {
                Busy = false, Preview = preview, Suggested = Math.Min(spendable / 100d, due),
                Error = spendable <= 0 ? (Ru ? "Сегодня по счёту больше нельзя." : "Nothing left to spend today.") : null,
            } });
        }
        catch (HttpRequestException e)
        {
            State.Update(s => s with { Corporate = s.Corporate with { Busy = false, Error = e.Message } });
        }
    }

    /// <summary>Списывает с корпоративного счёта (не больше доступного сегодня и суммы к оплате); покрыло всё — заказ оплачен.</summary>
    public async Task CorporateApplyAsync(double amount, double tip)
    {
        // Runs only with an open order, a looked-up account and no corporate redemption yet, so
        // each sheet allows at most one.
        if (State.Value is not { Paying: { } p, Corporate.Preview: { } acc, Corporate.Applied: null }) return;
        var due = Figures(p, "corporate", tip).Payable;
        // The amount is turned into minor units with midpoint rounding away from zero, the same
        // way card charges are.
        var minor = (long)Math.Round(amount * 100, MidpointRounding.AwayFromZero);
        // The 0.005 margin absorbs floating-point error. With 10.00 due, 10.004 passes and 10.006
        // is rejected.
        if (minor > acc.SpendableMinor || amount > due + 0.005)
        {
            State.Update(s => s with { Corporate = s.Corporate with { Error = Ru ? "Больше доступного по счёту или суммы к оплате." : "More than the account allows or the amount due." } });
            return;
        }
        State.Update(s => s with { Corporate = s.Corporate with { Busy = true, Error = null } });
        try
        {
            // The negative movement carries today's day, so the next lookup counts it against the
            // daily limit.
            await _payments.AppendAsync(CorporateJournal, new JsonObject
            {
                ["code"] = acc.Code, ["accountId"] = acc.AccountId, ["amountMinor"] = -minor, ["orderId"] = p.Order.OrderId,
                ["day"] = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            }, default);
        }
        catch (HttpRequestException e)
        {
            State.Update(s => s with { Corporate = s.Corporate with { Busy = false, Error = e.Message } });
            return;
        }
        // The redemption is recorded in minor units. From then on Quote treats it as paid, which
        // lowers the payable amount for the other methods.
        State.Update(s => s with { Corporate = s.Corporate with
        {
            Busy = false, Preview = null, Suggested = null, Applied = new CorporateApplied(acc.AccountId, acc.Code, acc.EmployeeName, acc.ClientName, minor),
        } });
        // If the redemption covers everything due, the order is paid at once with no other parts.
        if (Math.Abs(due - amount) < 0.005)
            await PayStoredValueAsync(p.Order.LocationId);
    }

    /// <summary>Подарочная карта по коду: остаток — по журналу карт в облаке (пополнения плюсом, списания минусом).</summary>
    public async Task GiftCardLookupAsync(string code, double tip)
    {
        // Clears the previous preview before the lookup, so a failure leaves nothing stale.
        if (State.Value.Paying is not { } p) return;
        State.Update(s => s with { GiftCard = s.GiftCard with { Busy = true, Error = null, Preview = null, Suggested = null } });
        try
        {
            // Gift cards share one journal and are matched by code. Both top-ups and redemptions
            // for the code count.
            var records = (await _payments.JournalAsync(GiftJournal, default)).Where(r => (string?)r["code"] == code).ToList();
            if (records.Count == 0)
            {
                State.Update(s => s with { GiftCard = s.GiftCard with { Busy = false, Error = Ru ? "Карта не найдена." : "Card not found." } });
                return;
            }
            // The id and last4 come from the earliest entry for the code.
            var first = records[0];
            // Expiry is the last non-null expiresAt in journal order, or null when no entry
            // carries one.
            var preview = new GiftCardPreview((string?)first["cardId"] ?? code, code, (string?)first["last4"],
                records.Sum(r => (long?)r["amountMinor"] ?? 0), records.Select(r => (string?)r["expiresAt"]).LastOrDefault(e => e is not null));
            var due = Figures(p, "giftcard", tip).Payable;
            State.Update(s => s with { GiftCard = s.GiftCard with
            {
                Busy = false, Preview = preview, Suggested = Math.Min(preview.BalanceMinor / 100d, due),
                Error = preview.BalanceMinor <= 0 ? (Ru ? "На карте нет денег." : "The card is empty.") : null,
            } });
        }
        catch (HttpRequestException e)
        {
            State.Update(s => s with { GiftCard = s.GiftCard with { Busy = false, Error = e.Message } });
        }
    }

    /// <summary>
    /// Списывает сумму с найденной карты в счёт заказа (не больше остатка и суммы к оплате). Покрыла всё — заказ
    /// оплачен картой; иначе остаток платят другим способом.
    /// </summary>
    public async Task GiftCardApplyAsync(double amount, double tip)
    {
        // Unlike the corporate section, this does not check Applied, so several gift cards can be
        // redeemed against one order.
        if (State.Value is not { Paying: { } p, GiftCard.Preview: { } card }) return;
        var due = Figures(p, "giftcard", tip).Payable;
        var minor = (long)Math.Round(amount * 100, MidpointRounding.AwayFromZero);
        // Checks against the balance seen at lookup, with the same 0.005 margin as the corporate
        // section.
        if (minor > card.BalanceMinor || amount > due + 0.005)
        {
            State.Update(s => s with { GiftCard = s.GiftCard with { Error = Ru ? "Больше остатка карты или суммы к оплате." : "More than the card balance or the amount due." } });
            return;
        }
        State.Update(s => s with { GiftCard = s.GiftCard with { Busy = true, Error = null } });
        try
        {
            await _payments.AppendAsync(GiftJournal, new JsonObject
            {
                ["code"] = card.Code, ["cardId"] = card.CardId, ["last4"] = card.Last4, ["amountMinor"] = -minor,
                ["orderId"] = p.Order.OrderId,
            }, default);
        }
        catch (HttpRequestException e)
        {
            State.Update(s => s with { GiftCard = s.GiftCard with { Busy = false, Error = e.Message } });
            return;
        }
        // Stores the balance left after this redemption next to the redeemed minor amount.
        State.Update(s => s with { GiftCard = s.GiftCard with
        {
            Busy = false, Preview = null, Suggested = null,
            Applied = [.. s.GiftCard.Applied, new AppliedGiftCard(card.CardId, card.Code, card.Last4, minor, card.BalanceMinor - minor)],
        } });
        // Full coverage pays the order right away. Otherwise the rest is paid with another method.
        if (Math.Abs(due - amount) < 0.005)
            await PayStoredValueAsync(p.Order.LocationId);
    }

    /// <summary>Терминал для карты: есть мост, через который её можно провести, и терминал в его списке устройств.</summary>
    public CardTerminalStatus CardTerminalState() => _card.TerminalKnown && _card.Terminal.Value is not null ? CardTerminalStatus.Ready : CardTerminalStatus.Unreachable;

    /// <summary>Имя терминала моста, когда он в списке устройств и доступен.</summary>
    public string? CardTerminalLabel() => _card.TerminalKnown && _card.Terminal.Value is { } t ? t.Name : null;

    /// <summary>Наличные округляются только вниз (в пользу гостя).</summary>
    public bool CashRoundingDownOnly() => _rounding?.DownOnly ?? false;

    /// <summary>
    /// Read on every call, so messages follow the current UI language: Russian when it starts with
    /// "ru", English otherwise.
    /// </summary>
    private static bool Ru => GarvoraLanguage.Current.StartsWith("ru", StringComparison.OrdinalIgnoreCase);

    public void Open(PayingState paying, PayQuote? quote = null, PosCashRounding.Rule? rounding = null)
    {
        _quote = quote;
        _rounding = rounding;
        _last = null;
        // Incrementing SheetKey makes the form reset. The fiscal-first pending payment is loaded
        // from Journal so the cashier can settle it.
        State.Value = new CheckoutUi { Open = true, Paying = paying, SheetKey = State.Value.SheetKey + 1, FiscalFirst = Journal.Of(paying.Order.OrderId)?.Pending };
        // Skipped for offline orders. The task is discarded, and WarmCorporateAsync handles its
        // own network errors.
        if (!paying.Offline) _ = WarmCorporateAsync();
    }

    /// <summary>Кассир закрыл лист, не оплатив: списанное с подарочных карт возвращается на них.</summary>
    public void Dismiss()
    {
        // Captured before the reset, because the next line discards them.
        var (applied, corp, orderId) = (State.Value.GiftCard.Applied, State.Value.Corporate.Applied, State.Value.Paying?.Order.OrderId);
        // Keeps SheetKey so the next Open still increments it.
        State.Value = new CheckoutUi { SheetKey = State.Value.SheetKey };
        foreach (var gift in applied)
        {
            // A positive entry puts the redeemed amount back on the card. The write is not
            // awaited, so its outcome is not observed.
            _ = _payments.AppendAsync(GiftJournal, new JsonObject
            {
                ["code"] = gift.Code, ["cardId"] = gift.CardId, ["last4"] = gift.Last4, ["amountMinor"] = gift.AppliedMinor, ["orderId"] = orderId, ["reason"] = "dismissed",
            }, default);
        }
        if (corp is not null)
        {
            // The corporate redemption is returned the same way, dated today and marked dismissed.
            _ = _payments.AppendAsync(CorporateJournal, new JsonObject
            {
                ["code"] = corp.Code, ["accountId"] = corp.AccountId, ["amountMinor"] = corp.RedeemedMinor, ["orderId"] = orderId,
                ["day"] = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ["reason"] = "dismissed",
            }, default);
        }
    }

    /// <summary>Закрыть показанный итог.</summary>
    public void CloseResult() => State.Value = new CheckoutUi { SheetKey = State.Value.SheetKey };

    /// <summary>
    /// Only a card payment goes through the terminal. Received is passed so cash change can be
    /// worked out.
    /// </summary>
    public Task ConfirmAsync(PayChoice c) => Run(() => PayAsync([PartOf(c, c.Method, c.Method == "card")], c.Received, c.ShiftId, c.CashierSub));

    /// <summary>Карта без терминала: кассир провёл её сам, терминал не спрашиваем.</summary>
    public Task ConfirmManualCardAsync(PayChoice c) => Run(() => PayAsync([PartOf(c, "card", false)], null, c.ShiftId, c.CashierSub));

    /// <summary>Раздельная оплата: наличные и карта через терминал; чаевые идут с картой, если она есть.</summary>
    public Task ConfirmMixedAsync(double tip, string? shiftId, string? cashierSub, PosMixedTender s)
    {
        // The tip goes with the card part when there is one. Example: cash 30, card 20 and tip 5
        // give a cash part with tip 0 and a card part with tip 5.
        var tipOnCard = s.Card > 0;
        var parts = new List<Part>();
        // A zero amount adds no part. If both are zero, PayAsync runs with an empty list.
        if (s.Cash > 0) parts.Add(new Part("cash", s.Cash, tipOnCard ? 0 : tip, 0, false));
        if (s.Card > 0) parts.Add(new Part("card", s.Card, tip, 0, true));
        return Run(() => PayAsync(parts, null, shiftId, cashierSub));
    }

    /// <summary>Списание, которое разбор после перезапуска признал оплаченным: оплата картой с чеком ККТ и сменой, как у ручной карты.</summary>
    public async Task ConfirmRecoveredCardAsync(CardTerminalPayment card)
    {
        if (State.Value.Paying is not { } p) return;
        // Uses the first open shift, or no shift when none is open.
        var shift = (await LoadOpenShiftsAsync(p.Order.LocationId)).FirstOrDefault();
        // Чек этой продажи уже пробит (fiscal-first): оплата записывается по нему, второй чек не пробивается.
        if (State.Value.FiscalFirst is not null) await FiscalFirstReceivedAsync(shift?.Id, shift?.Cashier.Sub);
        else await Run(() => PayAsync([new Part("card", card.AmountMinor / 100d, 0, 0, false, Recovered: card)], null, shift?.Id, shift?.Cashier.Sub));
    }

    /// <summary>Карта или счёт покрыли всю сумму: заказ оплачен на открытую смену точки и её кассира, как остальные оплаты.</summary>
    private async Task PayStoredValueAsync(string locationId)
    {
        // Passes no parts, so the payment consists only of the stored-value entries PayAsync adds
        // from State.
        var shift = (await LoadOpenShiftsAsync(locationId)).FirstOrDefault();
        await Run(() => PayAsync([], null, shift?.Id, shift?.Cashier.Sub));
    }

    /// <summary>
    /// Reruns the whole remembered attempt, or does nothing when none is set.
    /// </summary>
    public Task RetryAsync() => _last?.Invoke() ?? Task.CompletedTask;

    /// <summary>После отказа карты кассир платит другим способом: лист снова предлагает способы оплаты.</summary>
    public void OtherMethod() => State.Update(s => s.Progress is PaymentProgress.Failed ? s with { Progress = null } : s);

    /// <summary>Открытые смены точки, на которые можно провести оплату.</summary>
    public async Task<IReadOnlyList<CashShiftRecord>> LoadOpenShiftsAsync(string locationId) =>
        _currentShift is not null && await _currentShift(locationId, default) is { IsOpen: true } shift ? [shift] : [];

    /// <summary>Раздел долга: журнал долгов точки и её правила лимита.</summary>
    public async Task DebtOpenAsync()
    {
        // Loads the debt journal and the limit policy each time the section opens.
        if (State.Value.Paying is not { } p) return;
        State.Update(s => s with { Debt = s.Debt with { Loading = true, Error = null } });
        try
        {
            // A record with no phone gets an empty phone and a record with no amount counts as 0.
            var records = (await _payments.JournalAsync(DebtJournal(p.Order.LocationId), default)).Select(r => new DebtRecord(
                (string?)r["phone"] ?? "", (string?)r["name"], (double?)r["amount"] ?? 0, (string?)r["orderId"])).ToList();
            var (limit, canApprove) = await _debtPolicy(p.Order.LocationId, default);
            State.Update(s => s with { Debt = s.Debt with { Loading = false, Records = records, LimitMinor = limit, CanApprove = canApprove } });
        }
        catch (HttpRequestException e)
        {
            State.Update(s => s with { Debt = s.Debt with { Loading = false, Error = e.Message } });
        }
    }

    /// <summary>
    /// Cancels the over-limit prompt without paying.
    /// </summary>
    public void DebtConfirmDismiss() => State.Update(s => s with { Debt = s.Debt with { Confirm = null } });

    /// <summary>
    /// Записать сумму в долг гостю. Сверх лимита сначала спрашиваем (<see cref="DebtUiState.Confirm"/>);
    /// подтверждённое сверх лимита проходит, только если сотрудник вправе разрешить, иначе нужен менеджер.
    /// </summary>
    public async Task PayDebtAsync(double tip, string? shiftId, string? cashierSub, DebtGuest guest, bool confirmed)
    {
        if (State.Value is not { Paying: { } p, Debt: var debt }) return;
        // The whole payable amount, tip included, goes on account.
        var amount = Figures(p, "debt", tip).Payable;
        var balance = Debts.BalanceOf(debt.Records, guest.Phone);
        // Compares the guest's current balance plus this amount against the limit.
        var gate = Debts.Gate(Debts.LimitExceeded(balance, amount, debt.LimitMinor), debt.CanApprove);
        if (gate != DebtLimitGate.Within)
        {
            // A missing limit is shown as 0.00 in the prompt.
            var limit = (debt.LimitMinor ?? 0) / 100d;
            // The first call only sets the prompt. The UI calls again with confirmed true.
            if (!confirmed)
            {
                State.Update(s => s with { Debt = s.Debt with { Confirm = Ru
                    ? $"Долг {Money(balance)} + {Money(amount)} больше лимита {Money(limit)}. Записать всё равно?"
                    : $"Debt {Money(balance)} + {Money(amount)} is over the {Money(limit)} limit. Put on account anyway?" } });
                return;
            }
            // Even after confirmation, an over-limit debt stops here unless the staff member may
            // approve it.
            if (gate == DebtLimitGate.NeedsManager)
            {
                State.Update(s => s with { Debt = s.Debt with { Confirm = null, Error = Ru
                    ? "Долг сверх лимита разрешает менеджер."
                    : "A manager must approve debt over the limit." } });
                return;
            }
        }
        State.Update(s => s with { Debt = s.Debt with { Busy = true, Confirm = null, Error = null } });
        // Busy is cleared after the attempt, whatever its outcome.
        await Run(() => PayAsync([new Part("debt", amount, tip, 0, false, guest)], null, shiftId, cashierSub));
        State.Update(s => s with { Debt = s.Debt with { Busy = false } });
    }

    private Part PartOf(PayChoice c, string method, bool terminal)
    {
        // Figures includes redeemed stored value and cash rounding through Quote.
        var f = Figures(State.Value.Paying!, method, c.Tip);
        // Округление наличных уходит в счёт, как скидка за наличные: оплата закрывает весь счёт.
        return new Part(method, CashTender.Round2(f.Payable + (c.Extras?.Donation ?? 0)), f.Tip, CashTender.Round2(f.CashDiscount - (f.Quote?.CashRounding ?? 0)), terminal, null, c.Extras,
            Rounding: f.Quote?.CashRounding ?? 0);
    }

    /// <summary>
    /// Passes Quote as a delegate, so every figure reflects the current redemptions and the
    /// cash-rounding rule; the tip is normalised by CashTender.PlainAmount.
    /// </summary>
    private PaySheetFigures Figures(PayingState p, string method, double tip) =>
        CheckoutLogic.Figures(Quote, p.Order.TotalAmount, p.CashDiscountPercent, method, null, CashTender.PlainAmount(tip));

    /// <summary>
    /// Remembers the attempt before running it, so RetryAsync can repeat it even if it fails
    /// partway.
    /// </summary>
    private Task Run(Func<Task> attempt)
    {
        _last = attempt;
        return attempt();
    }

    private async Task PayAsync(IReadOnlyList<Part> parts, double? received, string? shiftId, string? cashierSub = null)
    {
        // Ignores repeat calls while a payment is being sent.
        if (State.Value.Paying is not { } p || State.Value.Progress is PaymentProgress.Sending) return;
        var order = p.Order;
        State.Update(s => s with { Progress = new PaymentProgress.Sending() });
        if (order.Status == "training")
        {
            // Учебная продажа: ни терминала, ни ККТ, ни записи в облаке — только итог на листе.
            var (sum, tips) = (CashTender.Round2(parts.Sum(x => x.Amount)), CashTender.Round2(parts.Sum(x => x.Tip)));
            // Example: 100 received against 73.50 gives 26.50 change. Change is shown only for a
            // single cash part.
            State.Update(s => s with
            {
                Paying = null,
                Progress = new PaymentProgress.Done(sum, tips, parts.Count == 1 ? parts[0].Method : "mixed", null, null, false),
                ResultCurrency = p.Currency,
                ResultChange = received is double got && parts.Count == 1 && parts[0].Method == "cash" ? Math.Max(0, CashTender.Round2(got - sum)) : 0,
                ResultTraining = true,
            });
            return;
        }
        var payments = new JsonArray();
        // Collects terminal operation ids. They are reported to the card flow only after the cloud
        // has recorded the payment.
        var charged = new List<string>();
        foreach (var part in parts)
        {
            // Shift and cashier may be null and are written as they are.
            var paid = new JsonObject
            {
                ["method"] = part.Method,
                ["amount"] = part.Amount,
                ["tip"] = part.Tip,
                ["discount"] = part.Discount,
                ["rounding"] = part.Rounding,
                ["shiftId"] = shiftId,
                ["cashierSub"] = cashierSub,
            };
            // Terminal parts are charged one at a time. A decline stops the whole payment before
            // any receipt or cloud write.
            if (part.Terminal)
            {
                var request = new CardChargeRequest(order.LocationId, order.OrderId,
                    order.OrderNumber > 0 ? order.OrderNumber.ToString(CultureInfo.InvariantCulture) : null,
                    (long)Math.Round(part.Amount * 100, MidpointRounding.AwayFromZero), p.Currency.ToUpperInvariant(),
                    "terminal", "bridge", "", ReaderTipRequest.Off);
                if (await _card.ChargeAsync(request, default) is not CardChargeState.Approved approved)
                {
                    var reason = (_card.State.Value as CardChargeState.Declined)?.Reason ?? "";
                    State.Update(s => s with { Progress = new PaymentProgress.Failed((Ru ? "Карта не прошла: " : "Card declined: ") + reason) });
                    return;
                }
                paid["card"] = approved.Payment.ToJson();
                charged.Add(approved.Payment.OpId);
            }
            // A recovered charge is attached without calling the terminal again and is flagged so
            // it can be told apart.
            if (part.Recovered is { } recovered)
            {
                paid["card"] = recovered.ToJson();
                paid["recovered"] = true;
                charged.Add(recovered.OpId);
            }
            if (part.Extras is { } extras)
            {
                paid["donation"] = extras.Donation;
                paid["tender"] = extras.Custom;
                if (extras.Fx is { } fx)
                    paid["fx"] = new JsonObject { ["code"] = fx.Code, ["rate"] = fx.Rate, ["received"] = fx.Received, ["local"] = fx.Local };
            }
            if (part.Guest is { } guest)
            {
                paid["guestPhone"] = guest.Phone;
                paid["guestName"] = guest.Name;
            }
            payments.Add(paid);
        }

        // Stored-value redemptions follow the parts. They already went through the journals, so
        // they take no terminal step.
        foreach (var gift in State.Value.GiftCard.Applied)
            payments.Add(new JsonObject { ["method"] = "giftcard", ["amount"] = gift.AppliedMinor / 100d, ["cardId"] = gift.CardId, ["shiftId"] = shiftId, ["cashierSub"] = cashierSub });
        if (State.Value.Corporate.Applied is { } corp)
            payments.Add(new JsonObject { ["method"] = "corporate", ["amount"] = corp.RedeemedMinor / 100d, ["accountId"] = corp.AccountId, ["shiftId"] = shiftId, ["cashierSub"] = cashierSub });
        // The receipt total includes the stored value; the tip comes only from the parts.
        var total = CashTender.Round2(parts.Sum(x => x.Amount) + GiftApplied());
        var tip = CashTender.Round2(parts.Sum(x => x.Tip));
        // The payments are deep-copied into the receipt, so the receipt is independent of the
        // array sent to the cloud.
        var receipt = new JsonObject
        {
            ["orderId"] = order.OrderId,
            ["orderNumber"] = order.OrderNumber,
            ["currency"] = p.Currency,
            ["total"] = total,
            ["items"] = p.Items?.DeepClone(),
            ["payments"] = payments.DeepClone(),
        };
        // Контакт покупателя (Россия) идёт в чек: его пришлёт ОФД.
        var arm = _contacts?.ForFiscal(order.OrderId);
        // The contact and the paperless flag are added only when there is a contact to send.
        if (arm is { Contact: { } contact })
        {
            receipt["customerContact"] = contact.Value;
            receipt["paperless"] = arm.Paperless;
        }
        var fiscal = await _fiscal.SaleAsync(order.LocationId, receipt, default);
        // A failed receipt is handed to FiscalFailed for a later retry, and the payment is still
        // recorded without fiscal data.
        if (!fiscal.Ok) FiscalFailed?.Invoke(new(order.OrderId, order.LocationId, receipt, fiscal.Error ?? "", DateTimeOffset.UtcNow));
        // Marks the contact as stamped only after the receipt was printed.
        if (fiscal.Ok && arm is not null) _contacts!.MarkStamped(order.OrderId);
        var fiscalText = fiscal.Ok
            ? (Ru ? $"Чек ККТ № {fiscal.Number}" : $"Fiscal receipt No. {fiscal.Number}")
            : (Ru ? "Чек не пробит: " : "Receipt not printed: ") + fiscal.Error;
        // Чек уже на ККТ: продажа в журнале fiscal-first, пока облако не записало оплату (касса может остановиться раньше).
        var held = fiscal.Ok ? FiscalFirstHold(order, parts, payments, total, fiscal, charged.Count > 0, received) : null;

        bool recorded;
        CanonOutcome? canon = null;
        try
        {
            var fiscalJson = fiscal.Ok ? new JsonObject { ["number"] = fiscal.Number, ["sign"] = fiscal.Sign } : null;
            // Sends the fiscal number and sign so the cloud links the payment to the receipt.
            var saved = await _payments.PayAsync(order.LocationId, order.OrderId, payments, fiscalJson, default);
            // Only a "paid" status counts as verified. Any other status is recorded as unverified.
            canon = saved.Status == "paid" ? CanonOutcome.Done : CanonOutcome.Unverified;
            // Debt journal entries are written only after the payment itself was saved.
            foreach (var part in parts.Where(x => x.Guest is not null))
            {
                await _payments.AppendAsync(DebtJournal(order.LocationId), new JsonObject
                {
                    ["phone"] = part.Guest!.Phone,
                    ["name"] = part.Guest.Name,
                    ["amount"] = part.Amount,
                    ["orderId"] = order.OrderId,
                }, default);
            }
            recorded = true;
            // Once recorded, the fiscal-first hold is dropped and the card operations are reported
            // as recorded.
            Journal.Remove(order.OrderId);
            charged.ForEach(_card.Recorded);
        }
        catch (HttpRequestException)
        {
            // Network failure. What happens next depends on whether a receipt was printed.
            recorded = false;
        }
        // A printed but unrecorded sale keeps the sheet open with the pending payment, so the
        // cashier can settle it through the fiscal-first steps.
        if (held is not null && !recorded)
        {
            // Чек уже на ККТ, а облако оплату не приняло: оплата ждёт, пока кассир её доведёт.
            State.Update(s => s with { Progress = null, FiscalFirst = held, FiscalFirstBusy = false });
            return;
        }
        // Counts stored-value redemptions so the result can name a single method.
        var stored = State.Value.GiftCard.Applied.Count + (State.Value.Corporate.Applied is null ? 0 : 1);
        // One part and no stored value gives that part's method. No parts and one redemption gives
        // "giftcard" or "corporate". Any other mix is "mixed".
        var method = parts.Count == 1 && stored == 0 ? parts[0].Method
            : parts.Count == 0 && stored == 1 ? (State.Value.Corporate.Applied is null ? "giftcard" : "corporate")
            : "mixed";
        // Change is only for a cash-only payment and is never negative.
        var change = received is double r && method == "cash" ? Math.Max(0, CashTender.Round2(r - total)) : 0;
        State.Update(s => s with
        {
            Paying = null,
            Progress = new PaymentProgress.Done(total, tip, method, fiscalText, fiscal.Ok, recorded, canon),
            ResultCurrency = p.Currency,
            ResultChange = change,
            ResultOffline = p.Offline,
        });
    }

    /// <summary>
    /// Each location has its own debt journal.
    /// </summary>
    private static string DebtJournal(string locationId) => "debts-" + locationId;

    /// <summary>
    /// Gift cards and corporate accounts use one journal each, shared by all locations and told
    /// apart by code.
    /// </summary>
    private const string GiftJournal = "giftcards";
    private const string CorporateJournal = "corporate-accounts";

    /// <summary>
    /// Two decimals with the invariant culture: 1234.5 becomes "1234.50".
    /// </summary>
    private static string Money(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);
}
