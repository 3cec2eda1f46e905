/*
 * Builds the receipt and fiscal card-first parts of the payment screen, and handles its payment
 * hotkeys and armed quick confirms. Before payment, a contact box lets the cashier enter where the
 * receipt goes and whether to skip paper. After payment, StartDelivery takes the armed contact and
 * runs DeliverAsync in the background. DeliverAsync looks the sale receipt up through
 * FindPaidReceiptAsync and shows the result in the panel, or as a shell flash once the view is
 * gone. The paid screen offers send, QR, order-ticket, Wi-Fi and gift-receipt buttons. Fields such
 * as _paperless, _delivery, _primary, _ffRefundAsk, _ffOtherAsk and the static _quick are shared
 * with Render, which rebuilds the controls on each change.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.Orders.Pay;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Controller;
using Garvora.Pos.Host;
using Garvora.Pos.Icons;
using Garvora.Pos.Money;
using Garvora.Pos.Money.GiftReceipt;
using Garvora.Pos.Money.FiscalFirst;
using static Garvora.Pos.App.Ui.Ux;

namespace Garvora.Pos.App.Screens;

/// Pick how the order was paid, then take the payment.
public sealed partial class PaymentView : UserControl, IPosSheet
{
    // ─── send-as: country gate + confirm-time decision ──

    private Control? ReceiptContactSection(PayingState p)
    {
        // A null return lets the caller leave the contact section out entirely for locations where
        // it is not shown.
        if (!ReceiptContactShown(p.Order.LocationId)) return null;

        var t = ReceiptT;
        var country = CountryOf(p.Order.LocationId);
        var ru = ReceiptSendRules.IsRu(country);
        // parsed is null whenever the typed text does not form a valid contact for this country;
        // that drives the error line, the paperless box and nothing else here.
        var parsed = ReceiptSendRules.Parse(_receiptContact.Text, country);

        var stack = new StackPanel();
        // The same _receiptContact box is reused on every build so its typed text survives a
        // re-render; an Avalonia control can have only one parent, so it is detached before being
        // added to the new stack.
        Detach(_receiptContact);
        ToolTip.SetTip(_receiptContact, t.ContactPlaceholder);
        _receiptContact.PlaceholderText = t.ContactPlaceholder;
        stack.Children.Add(Labeled(t.ContactLabel, _receiptContact));

        var text = _receiptContact.Text ?? "";
        // Only non-blank text that fails to parse counts as invalid, so an empty or all-space box
        // shows the hint instead of an error.
        var invalid = text.Trim().Length > 0 && parsed is null;
        stack.Children.Add(invalid
            ? MoneyUx.ToneLine(t.ContactInvalid, BannerTone.Error, "Pos.Text.Caption", false)
            : Caption(ReceiptSendRules.OfdContactSupported(_contactCaps, ru)
                ? t.ContactHintOfd : t.ContactHintCopy));

        // One-tap fill from the attached customer's phone.
        var customerTaking = Session.Controller.Taking.Value;
        // The one-tap fill is offered only while the box is completely empty and the customer
        // being taken belongs to the same location as the order.
        if (text.Length == 0 && customerTaking.Location?.Id == p.Order.LocationId)
        {
            var customer = ReceiptSendRules.Parse(customerTaking.Customer?.Phone, country);
            if (customer is not null)
            {
                // The button shows a masked form of the customer's parsed phone, but clicking it
                // writes the full parsed value into the box.
                var fill = PosActionIcon.With(Button(
                    ReceiptSendTexts.Fill(t.UseCustomer, "to", ReceiptSendRules.Mask(customer)),
                    Id("pos-receipt-contact-customer"),
                    () => _receiptContact.Text = customer.Value,
                    ButtonKind.Quiet), PosIconName.Customer);
                fill.HorizontalAlignment = HorizontalAlignment.Left;
                fill.Margin = new Thickness(0, 4, 0, 0);
                stack.Children.Add(fill);
            }
        }

        if (parsed is not null && ReceiptSendRules.PaperlessSupported(_contactCaps, ru))
        {
            var paperless = new CheckBox
            {
                Content = t.Paperless,
                IsChecked = _paperless,
                Margin = new Thickness(0, 6, 0, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            MoneyUx.Target(paperless);
            AutomationProperties.SetAutomationId(paperless, "pos-receipt-paperless");
            // IsChecked is set in the initializer before this handler is attached, so building the
            // box does not fire it.
            paperless.IsCheckedChanged += (_, _) =>
            {
                // Skipping an unchanged value stops a repeated event from causing another full
                // Render.
                if (_paperless == (paperless.IsChecked == true)) return;
                _paperless = paperless.IsChecked == true;
                Render();
            };
            stack.Children.Add(paperless);
            stack.Children.Add(Caption(t.PaperlessHint));
        }

        var group = Group("pos-receipt-contact", stack, t.ContactLabel);
        group.Margin = new Thickness(0, 12, 0, 0);
        return group;
    }

    /// Consume the after-payment arm for the paid order and, if a contact was
    /// armed, start sending the receipt to it.
    private void StartDelivery(string orderId)
    {
        // The order is recorded as the delivery target even when no contact was armed.
        _deliveryFor = orderId;
        var armed = _armedContact;
        // Nothing is sent without an armed contact and a known order location.
        if (armed is null || _orderLocationId is not { } loc) return;
        // The stamped flag is read before the arm is disarmed, so ofd reflects the state the order
        // had when payment finished.
        var ofd = Session.ReceiptContact.Stamped(orderId);
        Session.ReceiptContact.Disarm(orderId);
        // Started without awaiting; DeliverAsync turns every non-cancellation error into a Failed
        // result, so no exception escapes.
        _ = DeliverAsync(orderId, loc, armed, ofd);
    }

    /// Once the paid order's receipt is found, dispatch OFD delivery or the
    /// copy SMS. Any failure lands on the failure notice.
    private async Task DeliverAsync(string orderId, string loc, ReceiptContact contact, bool ofd)
    {
        ReceiptDelivery delivery;
        try
        {
            // The receipt lookup is passed as a delegate, so the receipt history is searched only
            // when the delivery step asks for it; Session.Life is the cancellation token.
            delivery = await ReceiptSendDelivery.AfterSaleAsync(
                contact, ofd, SmsAvailable,
                ct => FindPaidReceiptAsync(orderId, loc, ct),
                new ReceiptSendClient(Session.Money),
                Session.Locale,
                null, Session.Life);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Session.Log.Warn("checkout", "копия чека покупателю", ex);
            // Any error other than cancellation becomes a Failed delivery, so the cashier still
            // sees a failure line. Cancellation returns without showing anything.
            delivery = new ReceiptDelivery.Failed(ReceiptSendError.Failed);
        }
        catch (OperationCanceledException) { return; }

        // Only a still-shown screen gets the in-panel line; otherwise the
        // confirmation lands on the shell banner rather than into a dead view.
        if (_orderId == orderId && TopLevel.GetTopLevel(this) is not null)
        {
            // Stored for PaidReceiptDelivery to display on the next Render; AutoNextIfDone then
            // gets a chance to move on.
            _delivery = delivery;
            Render();
            AutoNextIfDone();
        }
        else if (delivery is not null)
        {
            // Here the view is no longer showing this order, so a success or failure line is
            // flashed on the shell instead.
            Session.ShowFlash(DeliveryLine(delivery));
        }
    }

    /// Sale receipt of the paid order, looked up in the location's receipt history.
    private async Task<Receipt?> FindPaidReceiptAsync(string orderId, string loc, System.Threading.CancellationToken ct)
    {
        // Returns null when no history can be opened for the location.
        var open = await Session.Controller.OpenReceiptsHistoryAsync(loc, ct);
        // The history is disposed only after the lookup below finishes, because the using scope
        // covers the awaited Task.Run.
        using var history = open;
        return history is null ? null
            : await Task.Run(() => history.SaleOfOrder(orderId), ct);
    }

    /// <summary>
    /// Ofd and Sent give a success line naming the recipient; any other result, Failed included,
    /// gives the warning line.
    /// </summary>
    private string DeliveryLine(ReceiptDelivery d) => d switch
    {
        ReceiptDelivery.Ofd ofd => "✉️ " + ReceiptSendTexts.Fill(ReceiptT.DeliveredOfd, "to", ofd.To),
        ReceiptDelivery.Sent sent => "✉️ " + ReceiptSendTexts.Fill(ReceiptT.DeliveredCopy, "to", sent.To),
        _ => "⚠ " + ReceiptT.DeliveryFailed,
    };

    // ─── send a copy: buttons on the paid screen ─────────────────

    private Control PaidReceiptDelivery(PaymentProgress.Done d)
    {
        var t = ReceiptT;
        var stack = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        // A Failed delivery is shown in the warning tone and any other result in the success tone.
        if (_delivery is { } del)
            stack.Children.Add(del is ReceiptDelivery.Failed
                ? MoneyUx.ToneLine(DeliveryLine(del), BannerTone.Warning)
                : MoneyUx.ToneLine(DeliveryLine(del), BannerTone.Success));

        // ReceiptRecorded is a nullable bool; null or false keeps the send, QR and gift-receipt
        // buttons disabled.
        var ready = d.ReceiptRecorded == true;
        var send = MoneyUx.Target(Button(
            "✉️ " + t.SendButton, Id("pos-paid-receipt-send"),
            () => OpenReceiptSend(false), enabled: ready));
        var qr = MoneyUx.Target(Button(
            "▦ " + t.QrButton, Id("pos-paid-receipt-qr"),
            () => OpenReceiptSend(true), enabled: ready));
        send.HorizontalAlignment = HorizontalAlignment.Stretch;
        qr.HorizontalAlignment = HorizontalAlignment.Stretch;
        var row = new UniformGrid { Rows = 1, Columns = 2, Margin = new Thickness(0, 6, 0, 0) };
        qr.Margin = new Thickness(8, 0, 0, 0);
        row.Children.Add(send);
        row.Children.Add(qr);
        stack.Children.Add(row);

        var po = _paperOrder;
        // The order-ticket button appears only when the paper order belongs to the order just paid
        // and the order-ticket document is on for the session.
        if (po is not null && po.OrderId == _paidOrder && PosPaperDocs.OrderTicketOn(Session, po))
        {
            var ticket = MoneyUx.Target(Button(
                PosPaperDocs.Label("pos.order-ticket"), Id("pos-paid-order-ticket"),
                () => PosPaperDocs.OrderTicketAsync(Session, po)));
            ticket.Margin = new Thickness(0, 6, 0, 0);
            stack.Children.Add(ticket);
        }

        var wifiLoc = _orderLocationId;
        // The Wi-Fi slip needs a known order location and the Wi-Fi document turned on for that
        // location.
        if (wifiLoc is not null && PosPaperDocs.WifiOn(Session, wifiLoc))
        {
            var wifi = MoneyUx.Target(Button(
                new PosPrintDocsWords(Session.Locale).WifiButton, Id("pos-paid-wifi"),
                () => PrintDocsWifiSlip.Open(_shell, wifiLoc)));
            wifi.Margin = new Thickness(0, 6, 0, 0);
            stack.Children.Add(wifi);
        }
        var taking = _shell.TakingView;
        // The gift-receipt button appears only when a gift receipt was placed in the taking view.
        if (taking is not null && taking.GiftReceiptPlaced)
        {
            var gr = MoneyUx.Target(Button(
                "🎁 " + PosGiftReceiptTexts.ForLocale(Session.Locale).Button,
                Id("pos-paid-gift-receipt"),
                () => _ = OpenPaidGiftReceiptAsync(taking), enabled: ready));
            gr.Margin = new Thickness(0, 6, 0, 0);
            stack.Children.Add(gr);
        }
        return Group("pos-paid-receipt-delivery", stack);
    }

    /// Opens the gift-receipt editor for the just-paid sale, or flashes that
    /// no suitable receipt was found.
    private async Task OpenPaidGiftReceiptAsync(OrderTakingView taking)
    {
        // Does nothing if the paid order or its location is no longer known.
        if (_orderId is not { } orderId || _orderLocationId is not { } loc) return;
        var receipt = await FindPaidReceiptAsync(orderId, loc, Session.Life);
        // A missing receipt and one that PosGiftReceipt does not allow both lead to the same "not
        // found" flash.
        if (receipt is null || !PosGiftReceipt.Allowed(receipt))
        {
            Session.ShowFlash(PosGiftReceiptTexts.ForLocale(Session.Locale).PickNotFound);
            return;
        }
        taking.OpenGiftReceiptFor(receipt.Id);
    }

    private void OpenReceiptSend(bool qr)
    {
        // Both buttons open the same dialog; the qr flag picks the QR mode, and the receipt is
        // looked up lazily through the same history search.
        if (_orderId is not { } orderId || _orderLocationId is not { } loc) return;
        _ = ReceiptSendDialog.ShowAsync(this, Session, loc,
            ct => FindPaidReceiptAsync(orderId, loc, ct), qr);
    }

    private string FiscalRaw(string flash)
    {
        var prefix = Session.Controller.Texts.FiscalFailed + ": ";
        // Strips the "fiscal failed: " prefix only when it is at the very start, with an ordinal
        // match. For example, if FiscalFailed is "Fiscal error", then "Fiscal error: no paper"
        // becomes "no paper"; any other text is returned unchanged.
        return flash.StartsWith(prefix, StringComparison.Ordinal)
            ? flash[prefix.Length..] : flash;
    }

    /// "<icon>  <text>" line, toned when a tone is given, under a test-id group.
    private static Control ResultLine(string icon, string text, string testId, BannerTone? toneOverride = null)
    {
        var line = Ux.Text($"{icon}  {text}", "Garvora.Text.Body", wrap: true);
        // Without a tone override the line keeps the plain body style.
        if (toneOverride is { } t) MoneyUx.Toned(line, t);
        line.Margin = new Thickness(0, 4, 0, 0);
        return Group(testId, line, text);
    }

    /// Fiscal card-first bar: hand to the terminal, poll for take-up, or decline.
    private Control FiscalFirstPanel(CheckoutUi s, PayingState p, FiscalFirstPending ff)
    {
        var fft = PosFiscalFirstTexts.ForLocale(Session.Locale);
        // The currency comes from the checkout's paying state when there is one, otherwise from
        // the PayingState passed in.
        var cur = s.Paying?.Currency ?? p.Currency;
        var methodLabel = ff.Method == "card"
            ? fft.MethodCard : fft.MethodCash;
        var cashierAmount = Price(ff.Amount, cur);
        // The fiscal number is appended only when it is non-empty, e.g. "…· №42".
        var title = fft.BarTitle
            + (ff.FiscalNo is { Length: > 0 } no ? $" · №{no}" : "");
        var bar = Ux.Column(2, [
            MoneyUx.ToneLine(title, BannerTone.Warning, "Pos.Text.Body", true),
            MoneyUx.ToneLine(
                PosFiscalFirstTexts.Fill(fft.BarDesc,
                    ("method", methodLabel), ("amount", cashierAmount)),
            BannerTone.Warning, "Pos.Text.Caption", false),
        ]);
        var stack = new StackPanel();
        stack.Children.Add(MoneyUx.ToneBox(bar, BannerTone.Warning));

        // If either the fiscal-first flow or the card flow is busy, every action button in the bar
        // is disabled.
        var busy = s.FiscalFirstBusy || _checkout.Models.Card.Flow.Busy;
        // May be null when no shift matches the order's location or shifts are not loaded; the
        // handlers receive it as is.
        var shift = _shifts?.FirstOrDefault(x => x.LocationId == ff.LocationId);

        // While a refund is being confirmed, the normal bar is replaced by the question and its
        // yes and no buttons; _primary is cleared so Enter cannot confirm anything.
        if (_ffRefundAsk == ff.OrderId)
        {
            var ask = MoneyUx.ToneLine(
                PosFiscalFirstTexts.Fill(fft.RefundAsk, ("amount", cashierAmount)),
                BannerTone.Error);
            var confirm = Ux.Wide(Button(fft.Refund,
                "pos-fiscal-first-refund-yes",
                ConfirmFiscalFirstRefund,
                ButtonKind.DangerSolid, enabled: !busy), 8);
            var back = Ux.Wide(Button(fft.Cancel,
                "pos-fiscal-first-refund-no",
                () => { _ffRefundAsk = null; Render(); }), 0);
            confirm.Margin = new Thickness(0, 12, 0, 8);
            stack.Children.Add(Ux.Column(0, [MoneyUx.ToneBox(ask, BannerTone.Error), confirm, back]));
            _primary = null;
            MoneyTargets(stack);
            return Group("pos-fiscal-first-bar", stack, fft.BarTitle);
        }
        // Same confirm step for switching to the other payment method, in the warning tone instead
        // of the error tone.
        if (_ffOtherAsk == ff.OrderId)
        {
            var ask = MoneyUx.ToneLine(
                Session.Controller.FiscalFirstOtherAsk(ff, CheckoutHost.FiscalFirstOtherTo(ff)),
                BannerTone.Warning);
            var confirm = Ux.Wide(Button(fft.OtherMethod,
                "pos-fiscal-first-other-yes",
                ConfirmFiscalFirstOtherMethod,
                ButtonKind.Critical, enabled: !busy), 8);
            var back = Ux.Wide(Button(fft.Cancel,
                "pos-fiscal-first-other-no",
                () => { _ffOtherAsk = null; Render(); }), 0);
            confirm.Margin = new Thickness(0, 12, 0, 8);
            stack.Children.Add(Ux.Column(0, [MoneyUx.ToneBox(ask, BannerTone.Warning), confirm, back]));
            _primary = null;
            MoneyTargets(stack);
            return Group("pos-fiscal-first-bar", stack, fft.BarTitle);
        }

        var row = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        // Retry/poll the terminal only for a card payment with a known terminal.
        var pollTerm = ff.Method == "card" && _host.FiscalFirstTerminalKnown();
        if (pollTerm)
            row.Children.Add(Ux.Wide(Button(fft.RetryTerminal,
                "pos-fiscal-first-retry-terminal",
                () => RetryFiscalFirstTerminal(shift),
                ButtonKind.Primary, enabled: !busy), 8));
        // When terminal polling is offered, Confirm drops to a normal button so that Retry stays
        // the main action.
        row.Children.Add(Ux.Wide(Button(fft.Confirm,
            "pos-fiscal-first-confirm", () => MarkFiscalFirstReceived(shift),
            pollTerm ? ButtonKind.Normal : ButtonKind.Success, enabled: !busy), 8));
        row.Children.Add(Ux.Text(fft.ConfirmHint, "Garvora.Text.Body", wrap: true));
        // The switch-method button names the target method, e.g. "… → card" when the pending
        // method is cash.
        if (_host.FiscalFirstOtherAvailable())
        {
            var other = Ux.Wide(Button(
                $"{fft.OtherMethod} → {(CheckoutHost.FiscalFirstOtherTo(ff) == "card" ? fft.MethodCard : fft.MethodCash)}",
                "pos-fiscal-first-other", () => AskFiscalFirstOtherMethod(ff),
                ButtonKind.Normal, enabled: !busy));
            other.Margin = new Thickness(0, 12, 0, 0);
            row.Children.Add(other);
        }
        var refund = Ux.Wide(Button(fft.Refund,
            "pos-fiscal-first-refund", () => AskFiscalFirstRefund(ff),
            ButtonKind.Danger, enabled: !busy));
        refund.Margin = new Thickness(0, 12, 0, 0);
        row.Children.Add(refund);
        stack.Children.Add(row);
        // Enter confirms only when there is no terminal to poll and nothing is busy.
        _primary = pollTerm || busy ? null : () => MarkFiscalFirstReceived(shift);
        // 48pt touch targets for every button in the bar.
        MoneyTargets(stack);
        return Group("pos-fiscal-first-bar", stack, fft.BarTitle);
    }

    /// <summary>
    /// Walks the control tree: buttons get a 48-high minimum, panels are walked in turn, and any
    /// other control is skipped together with its content.
    /// </summary>
    private static void MoneyTargets(Panel root)
    {
        foreach (var child in root.Children)
        {
            switch (child)
            {
                case Button b:
                    b.MinHeight = 48;
                    break;
                case Panel p:
                    MoneyTargets(p);
                    break;
            }
        }
    }

    /// Arm a quick confirm for the given method; it expires after the
    /// quick-confirm window.
    internal static void ArmQuickConfirm(string method) =>
        _quick = (method, Environment.TickCount64, false);

    /// <summary>
    /// The third tuple item marks a terminal arm, which QuickConfirmAfterRender handles separately
    /// from a method arm. _quick is static, so an arm set before this view exists is still there
    /// when it renders.
    /// </summary>
    internal static void ArmCardTerminal() =>
        _quick = ("card", Environment.TickCount64, true);

    private void OnPayKey(object? sender, KeyEventArgs e)
    {
        // All payment hotkeys are ignored when keyboard shortcuts are turned off in the work
        // preferences.
        if (!_shell.Session.Prefs.WorkChoice.KeyboardShortcuts.Value) return;
        if (OrderTakingView.Stroke(e) is not { } stroke) return;
        if (PosHotkeys.ResolvePayment(stroke) is not { } hk) return;
        // Outside the pay surface only the exact-payment key acts.
        if (_host.State.Value.Paying is null && hk is not PosHotkey.PayExact) return;
        switch (hk)
        {
            // Choosing cash by key also clears any cash amount already typed.
            case PosHotkey.PayCash:
                _method = "cash";
                _cash.Text = "";
                Render();
                break;
            case PosHotkey.PayCard:
                PickMethod("card");
                break;
        }
        // Once a key resolves, it is marked handled and the current primary action, if any, runs.
        // For PayCash that is the action left by the Render just above.
        e.Handled = true;
        _primary?.Invoke();
    }

    /// Run an armed quick confirm once the pay surface and the cash shifts
    /// are ready; a stale or mismatched arm is dropped.
    private void QuickConfirmAfterRender()
    {
        // Does nothing when nothing is armed or the pay surface is not open, and the arm is kept
        // for a later render.
        if (_quick is not { } quick) return;
        if (_host.State.Value.Paying is null) return;
        // The arm is dropped when it is older than the window or was armed for another method. For
        // example, an arm made at tick T and checked at T + QuickConfirmWindowMs + 1 is dropped.
        if (Environment.TickCount64 - quick.Item2 > QuickConfirmWindowMs || _method != quick.Item1)
        {
            _quick = null;
            return;
        }
        // The arm stays in place while shifts are still loading, so a later render can use it.
        if (_shifts is null) return;
        _quick = null;
        if (quick.Item3)
        {
            // With no card terminal label the terminal arm is used up without doing anything.
            if (_host.CardTerminalLabel() is null) return;
            // Posted at input priority so it runs after the current render, not inside it;
            // !_submitted avoids submitting twice.
            if (_primary is { } terminal && !_submitted)
                Dispatcher.UIThread.Post(terminal, DispatcherPriority.Input);
            return;
        }
        // When the site does not let quick-pay keys confirm on their own, focus moves to the
        // confirm control instead.
        if (!PosHotkeys.QuickPayConfirms(_shell.Session.Prefs.WorkChoice.Site.InstantPayKeys))
        {
            FocusConfirm();
            return;
        }
        if (_primary is { } confirm && !_submitted)
            Dispatcher.UIThread.Post(confirm, DispatcherPriority.Input);
    }
}
