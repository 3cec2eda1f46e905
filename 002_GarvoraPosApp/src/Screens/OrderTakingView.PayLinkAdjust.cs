/*
 * Runs two nested dialogs of the order-taking screen: one issues and tracks a payment link for an
 * order, the other collects a payment adjustment. PayLinkDialog rebuilds its panels from its
 * fields on every Paint. Its Send, Check and Cancel handlers set busy, repaint, call the
 * controller through the view and repaint again when they finish. Links issued or cancelled here
 * are written to the view's _payLink entry, keyed by order id, and handed to PayLinkAdopt together
 * with the entry they replace. PaymentAdjustDialog keeps its form state in public fields and
 * derives the remaining amount, the rule context and the user input from them; Refresh decides
 * whether the primary button is enabled.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Garvora.Core.Models;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Money.PayLink;
using Garvora.Pos.Money.PaymentAdjust;
using Garvora.UI.Controls;
using static Garvora.Pos.App.Ui.Ux;

namespace Garvora.Pos.App.Screens;

// Оплата по ссылке: выбор канала (+ e-mail/телефон, если канал требует); дальше — итог выпуска:
// QR/ссылка, копирование, проверка и отмена.
public sealed partial class OrderTakingView
{
    private sealed partial class PayLinkDialog
    {
        /// <summary>
        /// Both boxes are cleared first, so repeated calls never stack controls. With no live link
        /// the issue form is built and the method returns early; otherwise only the result panel is
        /// built.
        /// </summary>
        internal void Paint()
        {
            PayLinkView? live = Live();
            formBox.Children.Clear(); resultBox.Children.Clear();
            if (live is null)
            {
                formBox.Children.Add(Caption(t.Intro));
                formBox.Children.Add(Group("pos-pay-link-amount", Text(PosPayLinkTexts.Fill(t.AmountLine, "amount", Price(order.TotalAmount, currency)),
                    "Garvora.Text.Title", null, true, true), null));
                var chips = new WrapPanel();
                foreach (string ch in channels)
                {
                    string cc = ch;
                    // A chip is checked when its channel equals the current one, and clicking it
                    // calls PickChannel with that channel.
                    ToggleButton chip = Chip(t.ChannelLabel(ch), ch == channel, Id("pos-pay-link-channel-" + ch),
                        () => PickChannel(cc));
                    chip.Margin = new Avalonia.Thickness(0, 0, 6, 6);
                    chips.Children.Add(chip);
                }
                formBox.Children.Add(Labeled(t.Channel, Group("pos-pay-link-channels", chips, t.Channel)));
                // The shared contact box is added only for channels that need a contact. It is
                // relabelled each time, and any such channel other than "email" gets the phone
                // texts.
                if (PosPayLink.NeedsContact(channel))
                {
                    string need = channel == "email" ? t.Email : t.Phone;
                    Avalonia.Automation.AutomationProperties.SetName(contact, need);
                    contact.PlaceholderText = channel == "email" ? t.EmailPlaceholder : t.PhonePlaceholder;
                    ToolTip.SetTip(contact, need);
                    // The title is updated only if the box's first child is a TextBlock; otherwise
                    // the old title stays.
                    if (contactBox.Children[0] is TextBlock ttl) ttl.Text = need;
                    formBox.Children.Add(contactBox);
                }
                // While busy the button reads Sending and is disabled, so a second press cannot
                // start another issue.
                send = Button(busy ? t.Sending : t.Send, Id("pos-pay-link-send"), () => Send(),
                    ButtonKind.Primary, !busy);
                formBox.Children.Add(send);
                drx(formBox);
                return;
            }
            // The effective state is computed against the current UTC time and passed to the
            // result group.
            string state = live.EffectiveState(DateTimeOffset.UtcNow);
            string how;
            // done is set only by a successful issue in this dialog. Its channel picks the
            // wording: "email" gives SentEmail, "sms" gives SentSms, anything else gives Issued.
            // With done null, as after a cancel or a stale link, the waiting text shows the expiry
            // time.
            if (done is not null)
                how = done.Channel switch { "email" => t.SentEmail, "sms" => t.SentSms, _ => t.Issued };
            else
                how = PosPayLinkTexts.Fill(t.Waiting, "time", view.PayLinkTime(live.ExpiresAt));
            var status = Text(how, "Garvora.Text.Body", null, true, true); status.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
            resultBox.Children.Add(Group("pos-pay-link-result", status, state));
            string? url = live.Url;
            // The QR code, link text and copy button appear only when the URL is non-empty.
            if (url is not null && url.Length > 0)
            {
                Control qr = QrCode(url, 200, "pos-pay-link-qr");
                qr.HorizontalAlignment = HorizontalAlignment.Center;
                resultBox.Children.Add(qr);
                var link = Caption(url); link.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
                resultBox.Children.Add(Group("pos-pay-link-url", link, null));
                resultBox.Children.Add(Button(t.Copy, Id("pos-pay-link-copy"), () => view.PayLinkCopyAsync(url, t), ButtonKind.Normal, true));
                resultBox.Children.Add(Caption(t.QrHint));
            }
            var actions = new WrapPanel();
            Button check = Button(t.Check, Id("pos-pay-link-check"), () => Check(),
                ButtonKind.Normal, !busy); check.Margin = new Avalonia.Thickness(0, 0, 6, 6);
            actions.Children.Add(check);
            Button cancelBtn = Button(t.CancelLink, Id("pos-pay-link-cancel"), () => Cancel(),
                ButtonKind.Danger, !busy); cancelBtn.Margin = new Avalonia.Thickness(0, 0, 6, 6);
            actions.Children.Add(cancelBtn);
            resultBox.Children.Add(actions);
            // The confirmation text appears only between the first and second Cancel presses.
            if (cancelArmed) resultBox.Children.Add(Group("pos-pay-link-cancel-confirm",
                Toned(Text(t.CancelConfirm, "Garvora.Text.Body", null, true, true), "Pos.DangerText"), null));
            resultBox.Children.Add(Caption(t.Frozen));
            drx(resultBox);
        }

        internal void Send() { _ = SendAsync(); }
        internal void Check() { _ = CheckAsync(); }
        internal void Cancel() { _ = CancelAsync(); }

        internal async Task SendAsync()
        {
            // Leaves at once while another call is running, then clears any earlier message.
            if (busy) return;
            Say(null);
            // A local refusal is caught before any network call. In that case the method returns
            // before busy is set, so no repaint happens.
            string? local = PosPayLink.LocalRefusal(view.Session.Network.IsOnline(), channel, contact.Text);
            if (local is not null) { Say(view.PayLinkRefusalText(local)); return; }
            // busy is set before Paint so the redrawn buttons come up disabled. The finally block
            // clears it and repaints on every exit, including the early returns.
            busy = true; Paint();
            try
            {
                string? url = await view.Ctl.PayLinkOrderUrlAsync(order, view.Session.Locale, view.Session.Life);
                // Issue stops with the generic error only when neither an order URL nor a pay-link
                // server is available.
                if (url is null && view.PayLinkServer is null) { Say(t.Error); return; }
                PayLinkCall call = await view.PayLinkCall("create", order,
                    () => view.Ctl.PayLinkCreateAsync(order, channel, contact.Text, null,
                        view.Session.Locale, url, opId, view.Session.Life));
                if (call is PayLinkCall.Refused refusal) { Say(view.PayLinkRefusalText(refusal.Code)); return; }
                // Any result other than Refused is treated as Ok here.
                PayLinkView v = ((PayLinkCall.Ok)call).View;
                done = v;
                // The previous view is taken before _payLink is overwritten, and only when that
                // entry belongs to this order; otherwise prior is null.
                PayLinkView? prior = view._payLink is { } s && s.OrderId == order.OrderId ? s.View : null;
                view._payLink = (order.OrderId, v, DateTime.UtcNow, false);
                view.PayLinkAdopt(order, prior, v);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation exceptions are excluded here, so they are neither logged nor
                // reported to the user.
                view.Session.Log.Error("pay-link", "выпуск ссылки", ex);
                Say(t.Error);
            }
            finally { busy = false; Paint(); }
        }

        internal async Task CheckAsync()
        {
            if (busy) return;
            busy = true; Paint();
            try
            {
                // After the refresh, the view's entry for this order wins. If that entry is
                // missing or belongs to another order, the dialog keeps its previous current.
                await view.PayLinkRefreshAsync(order);
                PayLinkView? live = view._payLink is { } s && s.OrderId == order.OrderId ? s.View : current;
                current = live;
                // A paid link closes the dialog with true. This check reads the raw State, while
                // the stale check below uses the effective state.
                if (current?.State == "paid") { dlg?.RequestClose(true); return; }
                // A link whose effective state is no longer "active" clears done, which switches
                // Paint to the waiting wording. The message says expired for "expired" and
                // cancelled for any other state.
                if (current is { } stale && stale.EffectiveState(DateTimeOffset.UtcNow) != "active")
                { done = null; Say(stale.EffectiveState(DateTimeOffset.UtcNow) == "expired" ? t.WaitingExpired : t.WaitingCancelled); }
            }
            finally { busy = false; Paint(); }
        }

        internal async Task CancelAsync()
        {
            if (busy) return;
            // Cancelling takes two presses. The first only arms the flag and repaints to show the
            // confirmation; the second disarms it and sends the cancel.
            if (!cancelArmed) { cancelArmed = true; Paint(); return; }
            cancelArmed = false; busy = true; Paint();
            try
            {
                PayLinkCall call = await view.PayLinkCall("cancel", order, CancelCallAsync);
                if (call is PayLinkCall.Refused refusal) { Say(view.PayLinkRefusalText(refusal.Code)); return; }
                PayLinkView v = ((PayLinkCall.Ok)call).View;
                PayLinkView? prior = view._payLink is { } s && s.OrderId == order.OrderId ? s.View : null;
                view._payLink = (order.OrderId, v, DateTime.UtcNow, false);
                // A fresh operation id means the next issue from this dialog is sent as a new
                // operation, since SendAsync passes opId to the create call.
                current = v; done = null; opId = PosPayLink.NewOpId();
                view.Session.ShowFlash(t.Cancelled);
                view.PayLinkAdopt(order, prior, v);
            }
            finally { busy = false; Paint(); }
        }

        /// <summary>
        /// Passed as the operation delegate to view.PayLinkCall in CancelAsync.
        /// </summary>
        internal Task<PayLinkCall> CancelCallAsync()
            => view.Ctl.PayLinkCancelAsync(order, view.Session.Life);

        /// <summary>
        /// Editing the contact clears the shown message, such as a refusal about the contact.
        /// </summary>
        internal void OnContactChanged(object? sender, TextChangedEventArgs e) => Say(null);

        /// <summary>
        /// Resets open and returns the assigned value, which is always false.
        /// </summary>
        internal bool OnClosed(Task<bool> result) => open = false;
    }

    private sealed partial class PaymentAdjustDialog
    {
        /// <summary>
        /// Given, Input and Refresh read these fields on every call and cache nothing derived, so
        /// changing a field and calling Refresh updates both the hint and the button.
        /// </summary>
        public string orderId; public OrderTakingView view; public LocationInfo loc; public AdjustOrder order; public string from; public string country; public string? shiftId; public System.Text.Json.Nodes.JsonNode? raw; public AdjustOperator op; public bool isRu; public AdjustKktProbe? probe; public string to; public Avalonia.Controls.TextBox amount; public string code; public Avalonia.Controls.TextBox reasonText; public bool marked; public Avalonia.Controls.ContentControl refusal; public Avalonia.Controls.TextBlock leftText; public PosPaymentAdjustTexts t; public string money; public GarvoraDialog dlg; public System.Collections.Generic.IReadOnlyList<string> sources; public Avalonia.Controls.ContentControl fromHolder; public Avalonia.Controls.ContentControl toHolder; public PosPaymentAdjustSettings settings; public Avalonia.Controls.ContentControl reasonHolder; public Avalonia.Controls.ContentControl markHolder;

        internal bool IsThisOrder(PaymentAdjustDebt d) => d.OrderId == orderId;

        internal Task<System.Text.Json.Nodes.JsonObject?> LoadOrderAsync(string id, System.Threading.CancellationToken ct)
            => view.Ctl.PaymentAdjustOrderAsync(loc.Id, id, ct);

        /// <summary>
        /// Gives the amount still available on the source tender from, computed from the order's
        /// tenders and the adjustments already made.
        /// </summary>
        internal double Left() => PosPaymentAdjust.Left(order.Tenders, order.Adjustments, from);

        /// <summary>
        /// Today comes from AdjustDayOf(null). For isRu the probe's Kkt is used, with
        /// AdjustKkt(null, false, false) when there is no probe; otherwise a fixed AdjustKkt(null,
        /// true, false) is used.
        /// </summary>
        internal AdjustGiven Given()
            => new()
            {
                Country = country,
                Online = view.Session.Network.IsOnline(),
                Today = OrderTakingView.AdjustDayOf(null),
                CurrentShiftId = shiftId,
                Settings = raw,
                Operator = op,
                Kkt = isRu ? (probe?.Kkt ?? new AdjustKkt(null, false, false))
                           : new AdjustKkt(null, true, false),
                Order = order,
            };

        /// <summary>
        /// The amount is parsed again on each call, and Refresh treats a NaN result as invalid.
        /// </summary>
        internal AdjustInput Input(AdjustApprover? approver = null)
            => new(from, to, PosPaymentAdjust.ParseAmount(amount.Text), code,
                reasonText.Text, marked, approver);

        /// <summary>
        /// Cash to card without the mark is blocked: Refresh keeps the primary button disabled for it.
        /// </summary>
        internal bool CashToCardBlocked() => from == "cash" && to == "card" && !marked;

        /// <summary>
        /// The primary button is enabled only when the amount parses, a target is chosen, a code is
        /// set and cash-to-card is not blocked. For example, from "cash" to "card" with marked
        /// false stays disabled even with a valid amount. When dlg is null, only the hint is
        /// updated.
        /// </summary>
        internal void Refresh()
        {
            refusal.Content = null;
            leftText.Text = PosPaymentAdjustTexts.Fill(t.LeftHint, "amount", Price(Left(), money));
            if (dlg is not null)
                dlg.IsPrimaryEnabled = !double.IsNaN(PosPaymentAdjust.ParseAmount(amount.Text))
                                       && to.Length > 0 && code is not null && !CashToCardBlocked();
        }
    }
}
