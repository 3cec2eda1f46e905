/*
 * Builds the checkout sheet's shift section and payment result panel, and drives confirming a
 * payment. Submit and SubmitManualCard pass the same gate, set _submitted so further taps do
 * nothing, start a host confirm call and re-render. ConfirmThenRearmAsync clears _submitted again
 * only when the same order is still being paid with no progress, which allows a retry. Result
 * renders the Sending, Failed and Done states and points _primary at the matching main action. The
 * receipt-contact members reset per-order state, load fiscal capabilities for the order's location
 * and arm the entered contact with the session for that order.
 */
using Garvora.Auth.Canon;
using Garvora.Core.Config;
using Garvora.Core.Support;
using Garvora.Orders.Pay;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.Money;
using Garvora.Pos.Host;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Icons;
using Garvora.Pos.Service.Training;
using Garvora.Pos.Taking;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Pos.Catalog;
#pragma warning disable CS4014 // fire-and-forget UI callbacks

namespace Garvora.Pos.App.Screens;

public sealed partial class PaymentView : UserControl, IPosSheet
{
    /// <summary>
    /// CheckoutLogic.ShiftSection picks one kind from the loaded shifts and whether an open shift
    /// is required. Each case builds a single control, and the shared top margin of 12 is set after
    /// the switch.
    /// </summary>
    private Control ShiftSection(bool requireOpenShift)
    {
        Control c;
        switch (CheckoutLogic.ShiftSection(_shifts, requireOpenShift))
        {
            case ShiftSectionKind.Loading:
                var loading = Ux.Caption(PosAppStrings.PosLoading);
                c = Ux.Group("shift-loading",
                    Ux.Column(4, loading, MoneyUx.Busy(4, new Thickness(0))), PosAppStrings.PosLoading);
                break;
            case ShiftSectionKind.Required:
                var open = Ux.Wide(Ux.Button(PosAppStrings.PosOpenShift, "shift-open-cta",
                    () => _shell.OpenCashShift(true), ButtonKind.Primary, true), 0);
                open.Margin = new Thickness(0, 8, 0, 0);
                c = Ux.Group("shift-required-gate",
                    Ux.Column(0, Ux.Banner(PosAppStrings.PosShiftRequired, BannerTone.Error, null), open),
                    PosAppStrings.PosShiftRequired);
                break;
            case ShiftSectionKind.NoneOpenWarning:
                c = Ux.Banner(PosAppStrings.PosShiftNoOpenWarning, BannerTone.Warning, "shift-warning-none");
                break;
            case ShiftSectionKind.AutoSelected:
                // Indexes the first shift, so this case relies on _shifts being non-null and
                // non-empty whenever it is chosen. The cashier's Name is shown, falling back to
                // Sub when Name is null.
                var only = _shifts![0];
                var auto = Ux.Caption(PosAppStrings.PosShiftAutoSelected(only.Cashier.Name ?? only.Cashier.Sub));
                c = Ux.Group("shift-auto-selected", auto, auto.Text);
                break;
            // Any other kind shows a radio button for every shift in the "pay-shift" group, with
            // the button whose Id equals _shiftId checked.
            default:
                var picker = new StackPanel();
                picker.Children.Add(Ux.Section(PosAppStrings.PosShiftChoosePrompt));
                foreach (var shift in _shifts!)
                {
                    var rb = new RadioButton
                    {
                        Content = PosAppStrings.PosShiftCashierLabel + ": " + (shift.Cashier.Name ?? shift.Cashier.Sub),
                        IsChecked = _shiftId == shift.Id,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        GroupName = "pay-shift",
                    };
                    MoneyUx.Target(rb);
                    AutomationProperties.SetAutomationId(rb, "shift-option-" + shift.Id);
                    var id = shift.Id;
                    rb.IsCheckedChanged += (_, _) =>
                    {
                        // Skips the event from the button being unchecked and a re-selection of
                        // the current shift, so Render only runs when the choice really changes.
                        // Render rebuilds this picker with the new check state.
                        if (rb.IsChecked != true || _shiftId == id) return;
                        _shiftId = id;
                        Render();
                    };
                    picker.Children.Add(rb);
                }
                c = Ux.Group("shift-picker", picker, PosAppStrings.PosShiftChoosePrompt);
                break;
        }
        c.Margin = new Thickness(0, 12, 0, 0);
        return c;
    }

    private void Submit()
    {
        // Returns at once after a confirm has started or when the host has no paying state.
        if (_submitted || _host.State.Value.Paying is not { } paying) return;
        var f = Figures(paying);
        // The cash field is resolved against the payable amount. The draft feeds both the gate
        // below and the method, received and extras values sent to the host.
        var draft = CashTender.Resolve(_cash.Text, f.Payable);
        // When the shift choice, method, cash draft or pay options do not allow confirming,
        // nothing changes and the cashier can correct the input.
        if (!CheckoutLogic.CanConfirm(CheckoutLogic.PayBlocked(true, _shifts, _shiftId), false, _method, draft)
            || !PayOptionsReady(paying)) return;
        // Set before the async call so a double tap cannot start two confirms. Only
        // ConfirmThenRearmAsync clears it.
        _submitted = true;
        // This is null when no shifts are loaded or none matches _shiftId, and then the shift id
        // and cashier Sub are sent as null.
        var chosenShift = _shifts?.FirstOrDefault(x => x.Id == _shiftId);
        var (method, received, extras) = PayOptionsChoice(paying, f.Payable, draft);
        // The task is discarded here because ConfirmThenRearmAsync logs its failures.
        _ = ConfirmThenRearmAsync(_host.ConfirmAsync(new(
            f.Tip, method, chosenShift?.Id, chosenShift?.Cashier.Sub, received, extras)));
        // Re-renders at once so the view reflects the submitted state.
        Render();
    }

    /// <summary>Manual card payment without a card terminal.</summary>
    private void SubmitManualCard()
    {
        if (_submitted || _host.State.Value.Paying is not { } paying) return;
        var f = Figures(paying);
        var draft = CashTender.Resolve(_cash.Text, f.Payable);
        // Unlike Submit, the method is always "card" and pay-option readiness is not checked.
        // Received is sent as null, and only the extras (Item3) of PayOptionsChoice are used.
        if (!CheckoutLogic.CanConfirm(CheckoutLogic.PayBlocked(true, _shifts, _shiftId), false, "card", draft))
            return;
        _submitted = true;
        var chosenShift = _shifts?.FirstOrDefault(x => x.Id == _shiftId);
        _ = ConfirmThenRearmAsync(_host.ConfirmManualCardAsync(new(
            f.Tip, "card", chosenShift?.Id, chosenShift?.Cashier.Sub,
            null, PayOptionsChoice(paying, f.Payable, draft).Item3)));
        Render();
    }

    private async Task ConfirmThenRearmAsync(Task confirm)
    {
        // Captures the order before awaiting so a switch to another order during the confirm can
        // be detected.
        var order = _orderId;
        // Failures other than cancellation are logged and swallowed. A cancellation ends this task
        // without re-arming.
        try { await confirm; }
        catch (Exception e) when (e is not OperationCanceledException) { this.Session.Log.Warn("checkout", "подтверждение оплаты", e); }
        if (_submitted == false || _orderId != order || _checkout.Models.Card.Flow.Busy) return; // another order or payment still running
        // Re-arms only when the host still pays this same order and has no progress. For example,
        // a confirm that throws before any progress is set leaves Progress null, so _submitted
        // returns to false and Submit works again.
        if (_host.State.Value is not { Paying: { } p, Progress: null } || p.Order.OrderId != order) return;
        _submitted = false; // payment did not go through, allow a retry
        Render();
    }

    /// <summary>
    /// cur is passed to Ux.Price for every amount. change is the cash change, shown only when it is
    /// above zero.
    /// </summary>
    private Control Result(PaymentProgress progress, string cur, double change)
    {
        var c = new StackPanel();
        switch (progress)
        {
            case PaymentProgress.Sending:
                var busy = MoneyUx.Busy(6, new Thickness(0, 0, 12, 0));
                busy.Width = 28; busy.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                c.Children.Add(Ux.Group("payment-sending",
                    Ux.Row(busy, Ux.Text(PosAppStrings.PosPaySending, "Garvora.Text.Body", null, false, true)),
                    PosAppStrings.PosPaySending));
                break;
            case PaymentProgress.Failed fail:
                var failText1 = Ux.Column(2, MoneyUx.ToneLine("✖ " + PosAppStrings.PosPayFailedTitle,
                    BannerTone.Error, "Pos.Text.Body", bold: true),
                    MoneyUx.ToneLine(fail.Error, BannerTone.Error, "Pos.Text.Caption", bold: false));
                var failRetry = Ux.Wide(Ux.Button(PosAppStrings.PosPayRetry,
                    "payment-retry", () => _host.RetryAsync(), ButtonKind.Critical, true), 8);
                var failClose = Ux.Wide(Ux.Button(PosAppStrings.PosPayClose,
                    "payment-close", () => _host.CloseResult(), ButtonKind.Normal, true), 0);
                failRetry.Margin = new Thickness(0, 12, 0, 8);
                c.Children.Add(Ux.Group("payment-failed",
                    Ux.Column(0, MoneyUx.ToneBox(failText1, BannerTone.Error), failRetry, failClose),
                    PosAppStrings.PosPayFailedTitle));
                // Points the primary action at retrying. Sending leaves _primary as it was.
                _primary = () => _host.RetryAsync();
                break;
            case PaymentProgress.Done done:
                // Offline and training results are treated alike. Both hide the
                // receipt-not-recorded warning, the canon pending line and receipt delivery.
                var offline = _host.State.Value.ResultOffline || _host.State.Value.ResultTraining;
                var summaryStack = new StackPanel();
                var summary = "✔ " + PosAppStrings.PosPaidSummary(Ux.Price(done.Total, cur),
                    MethodLabel(done.Method), Ux.Price(done.Tip, cur));
                summaryStack.Children.Add(MoneyUx.ToneBox(MoneyUx.ToneLine(summary, BannerTone.Success, "Pos.Text.Title", bold: false),
                    BannerTone.Success));
                if (_host.State.Value.ResultTraining)
                    summaryStack.Children.Add(ResultLine("🎓", PosTrainingTexts.ForLocale(this.Session.Locale).SaleNote, toneOverride: BannerTone.Warning,
                        testId: "pos-training-sale-note"));
                if (change > 0)
                {
                    var changeText = MoneyUx.ToneLine(PosAppStrings.CashTenderChange(Ux.Price(change, cur)),
                        BannerTone.Success, "Pos.Text.Total", bold: false);
                    var changeView = MoneyUx.ToneBox(MoneyUx.Numeric(changeText), BannerTone.Success);
                    changeView.Margin = new(0, 8, 0, 0);
                    summaryStack.Children.Add(Ux.Group("payment-done-change", changeView, changeText.Text ?? ""));
                }
                // Warns only when ReceiptRecorded is explicitly false. A null value shows nothing.
                if (done.ReceiptRecorded == false && !offline)
                    summaryStack.Children.Add(ResultLine("⚠", PosAppStrings.PosPayReceiptNotRecorded,
                        toneOverride: BannerTone.Warning, testId: "payment-receipt-failed"));
                if (done.FiscalText is { } fiscalText)
                {
                    // FiscalOk has three states: true for printed, false for failed and null for
                    // skipped. Each gets its own icon and test id.
                    summaryStack.Children.Add(done.FiscalOk is true
                        ? ResultLine("🧾", fiscalText, testId: "payment-fiscal-ok")
                        : done.FiscalOk is false
                            ? ResultLine("⚠", fiscalText, toneOverride: BannerTone.Warning, testId: "payment-fiscal-failed")
                            : ResultLine("ℹ", fiscalText, testId: "payment-fiscal-skipped"));
                    if (done.FiscalOk == false)
                    {
                        // raw is computed once. The Fix button lets the cashier reopen the error
                        // screen at any time.
                        var raw = FiscalRaw(fiscalText);
                        var fix = Ux.Wide(Ux.Button(PosFiscalOpsTexts.For(this.Session.Locale).Fix,
                            "payment-fiscal-fix", () => FiscalErrorView.Show(_shell, _orderId, raw, summary, FiscalPrinted(_orderId)),
                            ButtonKind.Normal, true), 0);
                        fix.Margin = new Thickness(0, 8, 0, 0);
                        summaryStack.Children.Add(fix);
                        // the fiscal error screen opens on its own once per order
                        if (_fiscalErrorShownFor != _orderId)
                        {
                            // Marked before dispatching so later re-renders of the same Done state
                            // do not queue the screen again. order is copied so the queued call
                            // uses this order even if _orderId changes first.
                            _fiscalErrorShownFor = _orderId;
                            var order = _orderId;
                            DispatcherCompat.BeginInvoke(_shell.Dispatcher, () =>
                                FiscalErrorView.Show(_shell, order, raw, summary, FiscalPrinted(order)));
                        }
                    }
                }
                // A null outcome shows a pending line only when online. Values not listed add no
                // line.
                switch (done.Canon)
                {
                    case CanonOutcome.Done:
                        summaryStack.Children.Add(ResultLine("✔", PosAppStrings.PosPayCanonConfirmed,
                            toneOverride: BannerTone.Success, testId: "payment-canon-confirmed"));
                        break;
                    case CanonOutcome.Unverified:
                        summaryStack.Children.Add(ResultLine("✖", PosAppStrings.PosPayCanonUnconfirmed,
                            toneOverride: BannerTone.Error, testId: "payment-canon-unconfirmed"));
                        break;
                    case null:
                        if (!offline)
                            summaryStack.Children.Add(ResultLine("⏳", PosAppStrings.PosPayCanonPending, testId: "payment-canon-pending"));
                        break;
                }
                if (!offline)
                    summaryStack.Children.Add(PaidReceiptDelivery(done));
                // The copy button is enabled only when ReceiptRecorded is true.
                var copy = Ux.Wide(PosActionIcon.With(Ux.Button(PosAppStrings.ServiceReceiptCopy,
                    "payment-done-reprint", () => ReprintPaidAsync(),
                    ButtonKind.Normal, done.ReceiptRecorded == true), PosIconName.Receipt), 0);
                copy.Margin = new Thickness(0, 16, 0, 0);
                summaryStack.Children.Add(copy);
                var done2 = Ux.Wide(Ux.Button(ExitLabel(),
                    "payment-to-tables", () => _host.CloseResult(), ButtonKind.Primary, true), 0);
                done2.Margin = new Thickness(0, 8, 0, 0);
                summaryStack.Children.Add(done2);
                c.Children.Add(Ux.Group("payment-done", summaryStack, summary));
                // The primary action closes the result, the same as the exit button.
                _primary = () => _host.CloseResult();
                break;
        }
        return c;
    }

    /// <summary>A receipt the fiscal error sheet printed again: the paid panel of that order shows it printed.</summary>
    private Action<string> FiscalPrinted(string? order) => line => _host.State.Update(s =>
        _orderId == order && s.Progress is PaymentProgress.Done d ? s with { Progress = d with { FiscalText = line, FiscalOk = true } } : s);

    /// <summary>
    /// When the service mode is anything but Off, the exit button offers a new check. Otherwise it
    /// leads back to the tables.
    /// </summary>
    private string ExitLabel() => this.Session.Prefs.ServiceMode != PosServiceMode.Off
        ? PosAppStrings.CashTenderNewCheck : PosAppStrings.PosPayToTables;

    /// <summary>Receipt copy after payment: the order's sale receipt from the receipts history,
    /// otherwise the last printed receipt.</summary>
    private async Task ReprintPaidAsync()
    {
        var receipts = _shell.Models.Receipts;
        Receipt? rc = null;
        // Looking up the sale needs both the order and its location. If either is missing, the
        // code goes straight to printing the last receipt.
        if (_orderId is { } orderId && _orderLocationId is { } locationId)
        {
            try
            {
                using var history = await this.Session.Controller
                    .OpenReceiptsHistoryAsync(locationId, this.Session.Life);
                // SaleOfOrder runs on the thread pool under the session lifetime token. A null
                // history or no matching sale leaves rc null.
                rc = history is null ? null : await Task.Run(() => history.SaleOfOrder(orderId), this.Session.Life);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // A failed lookup is logged and falls through to PrintLastAsync.
                this.Session.Log.Warn("checkout", "копия чека оплаты: реестр чеков", e);
            }
        }
        if (rc is not null)
            await receipts.PrintCopyAsync(PaidPaperExtras.OnPaper(rc, _host.State.Value.ResultPaper));
        else
            await receipts.PrintLastAsync();
    }

    private ReceiptSendTexts ReceiptT => ReceiptSendTexts.ForLocale(this.Session.Locale);

    /// <summary>
    /// Uses the country of the given location, else the country of the current location. The result
    /// may be null.
    /// </summary>
    private string? CountryOf(string locationId)
        => this.Session.Location(locationId)?.Country ?? this.Session.CurrentLocation?.Country;

    /// <summary>
    /// Depends only on whether the current auth session's circuit equals BrandCircuit.Garvora.
    /// </summary>
    private bool SmsAvailable => ReceiptSendRules.SmsAvailable(
        this.Session.Auth.Sessions.CurrentCircuit == BrandCircuit.Garvora);

    private bool ReceiptContactShown(string locationId)
    {
        var view = this.Session.Controller.ViewFor(locationId);
        // With no view for the location the field counts as hidden. Otherwise the "receiptContact"
        // command decides, with false passed as its default.
        return view is not null && PosPcCommands.Shown(view, "receiptContact", false);
    }

    private void ResetReceiptContact(string locationId)
    {
        // Clears every piece of per-order contact state, so nothing from the previous order is
        // armed or shown.
        _receiptContact.Text = "";
        _paperless = false;
        _armedContact = null;
        _paidOrder = null;
        _deliveryFor = null;
        _delivery = null;
        _contactCaps = null;
        // Capabilities are reloaded only when IsRu holds for the location's country and the
        // contact field is shown. Otherwise _contactCaps stays null.
        if (ReceiptSendRules.IsRu(CountryOf(locationId)) && ReceiptContactShown(locationId))
            _ = LoadContactCapsAsync(locationId);
    }

    private async Task LoadContactCapsAsync(string locationId)
    {
        ReceiptContactCaps? caps = null;
        try
        {
            // The caps are built from the bridge's fiscal status. On failure they stay null and
            // the error is logged.
            caps = ReceiptContactCaps.Of(await this.Session.Bridge
                .FiscalStatusAsync(locationId, this.Session.Life));
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            this.Session.Log.Warn("checkout", "возможности кассы для чека на e-mail", e);
        }
        // A late reply for a location that is no longer the order's location is dropped, so it
        // cannot overwrite newer state.
        if (_orderLocationId != locationId)
            return;
        _contactCaps = caps;
        Render();
    }

    /// <summary>
    /// Null when there is no order location or the field is hidden. Otherwise the text is parsed
    /// under the location country's rules.
    /// </summary>
    private ReceiptContact? CurrentContact()
        => _orderLocationId is { } locationId && ReceiptContactShown(locationId)
            ? ReceiptSendRules.Parse(_receiptContact.Text, CountryOf(locationId)) : null;

    /// <summary>Arms the entered receipt contact and the paperless choice for the current order.</summary>
    private void ArmReceiptContact()
    {
        // Nothing is armed without a current order.
        if (_orderId is not { } order)
            return;
        var contact = CurrentContact();
        // Keeps the armed contact on the view as well as passing it to the session.
        _armedContact = contact;
        var ru = ReceiptSendRules.IsRu(CountryOf(_orderLocationId));
        // Paperless is passed as true only when the cashier chose it and PaperlessSupported
        // accepts the loaded caps, which may be null, for this country flag.
        this.Session.ReceiptContact.Arm(order, contact, ru,
            _paperless && ReceiptSendRules.PaperlessSupported(_contactCaps, ru));
    }
}
