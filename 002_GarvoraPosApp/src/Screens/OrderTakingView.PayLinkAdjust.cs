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
    private sealed partial class akg
    {
        internal void lmy()
        {
            // Every state change calls this method, which clears both boxes and rebuilds them from
            // scratch. With no live link it shows the issue form, otherwise the result.
            PayLinkView? live = lmx();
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
                    ToggleButton chip = Chip(t.ChannelLabel(ch), ch == channel, Id("pos-pay-link-channel-" + ch),
                        () => lmw(cc));
                    chip.Margin = new Avalonia.Thickness(0, 0, 6, 6);
                    chips.Children.Add(chip);
                }
                formBox.Children.Add(Labeled(t.Channel, Group("pos-pay-link-channels", chips, t.Channel)));
                if (PosPayLink.NeedsContact(channel))
                {
                    string need = channel == "email" ? t.Email : t.Phone;
                    Avalonia.Automation.AutomationProperties.SetName(contact, need);
                    contact.PlaceholderText = channel == "email" ? t.EmailPlaceholder : t.PhonePlaceholder;
                    ToolTip.SetTip(contact, need);
                    // The title is updated only when the first child of contactBox is a TextBlock.
                    if (contactBox.Children[0] is TextBlock ttl) ttl.Text = need;
                    formBox.Children.Add(contactBox);
                }
                send = Button(busy ? t.Sending : t.Send, Id("pos-pay-link-send"), () => lmz(),
                    ButtonKind.Primary, !busy);
                formBox.Children.Add(send);
                drx(formBox);
                return;
            }
            string state = live.EffectiveState(DateTimeOffset.UtcNow);
            string how;
            // done is set only by a successful issue from this dialog. Otherwise the status shows
            // the waiting text with the link's expiry time.
            if (done is not null)
                how = done.Channel switch { "email" => t.SentEmail, "sms" => t.SentSms, _ => t.Issued };
            else
                how = PosPayLinkTexts.Fill(t.Waiting, "time", lmu.PayLinkTime(live.ExpiresAt));
            var status = Text(how, "Garvora.Text.Body", null, true, true); status.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
            resultBox.Children.Add(Group("pos-pay-link-result", status, state));
            string? url = live.Url;
            // The QR code, URL text and copy button appear only for a non-empty URL. A null or
            // empty one leaves just the status and actions.
            if (url is not null && url.Length > 0)
            {
                Control qr = QrCode(url, 200, "pos-pay-link-qr");
                qr.HorizontalAlignment = HorizontalAlignment.Center;
                resultBox.Children.Add(qr);
                var link = Caption(url); link.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
                resultBox.Children.Add(Group("pos-pay-link-url", link, null));
                resultBox.Children.Add(Button(t.Copy, Id("pos-pay-link-copy"), () => lmu.PayLinkCopyAsync(url, t), ButtonKind.Normal, true));
                resultBox.Children.Add(Caption(t.QrHint));
            }
            var actions = new WrapPanel();
            Button check = Button(t.Check, Id("pos-pay-link-check"), () => lna(),
                ButtonKind.Normal, !busy); check.Margin = new Avalonia.Thickness(0, 0, 6, 6);
            actions.Children.Add(check);
            Button cancelBtn = Button(t.CancelLink, Id("pos-pay-link-cancel"), () => lnb(),
                ButtonKind.Danger, !busy); cancelBtn.Margin = new Avalonia.Thickness(0, 0, 6, 6);
            actions.Children.Add(cancelBtn);
            resultBox.Children.Add(actions);
            if (cancelArmed) resultBox.Children.Add(Group("pos-pay-link-cancel-confirm",
                Toned(Text(t.CancelConfirm, "Garvora.Text.Body", null, true, true), "Pos.DangerText"), null));
            resultBox.Children.Add(Caption(t.Frozen));
            drx(resultBox);
        }

        internal void lmz() { _ = lnc(); }
        internal void lna() { _ = lnd(); }
        internal void lnb() { _ = lne(); }

        internal async Task lnc()
        {
            if (busy) return;
            lmv(null);
            // Local checks (online state, channel, contact) run before any network call. A refusal
            // code is shown and busy stays false.
            string? local = PosPayLink.LocalRefusal(lmu.Session.Network.IsOnline(), channel, contact.Text);
            if (local is not null) { lmv(lmu.PayLinkRefusalText(local)); return; }
            // Set busy before the first await and rebuild, so the send, check and cancel buttons
            // are disabled and a second press is ignored by the guard above.
            busy = true; lmy();
            try
            {
                string? url = await lmu.Ctl.PayLinkOrderUrlAsync(order, lmu.Session.Locale, lmu.Session.Life);
                // With no order URL and no pay-link server there is nothing to issue, so stop
                // before the create call.
                if (url is null && lmu.PayLinkServer is null) { lmv(t.Error); return; }
                PayLinkCall call = await lmu.PayLinkCall("create", order,
                    () => lmu.Ctl.PayLinkCreateAsync(order, channel, contact.Text, null,
                        lmu.Session.Locale, url, opId, lmu.Session.Life));
                if (call is PayLinkCall.Refused refusal) { lmv(lmu.PayLinkRefusalText(refusal.Code)); return; }
                PayLinkView v = ((PayLinkCall.Ok)call).View;
                done = v;
                // Read the previous view for this order before _payLink is overwritten, so
                // PayLinkAdopt gets both the old and the new link.
                PayLinkView? prior = lmu._payLink is { } s && s.OrderId == order.OrderId ? s.View : null;
                lmu._payLink = (order.OrderId, v, DateTime.UtcNow, false);
                lmu.PayLinkAdopt(order, prior, v);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                lmu.Session.Log.Error("pay-link", "выпуск ссылки", ex);
                lmv(t.Error);
            }
            finally { busy = false; lmy(); }
        }

        internal async Task lnd()
        {
            if (busy) return;
            busy = true; lmy();
            try
            {
                await lmu.PayLinkRefreshAsync(order);
                // Use the refreshed stored view only if it belongs to this order; otherwise keep
                // the current one.
                PayLinkView? live = lmu._payLink is { } s && s.OrderId == order.OrderId ? s.View : current;
                current = live;
                // A paid link closes the dialog with a true result, and nothing else is updated.
                if (current?.State == "paid") { dlg?.RequestClose(true); return; }
                // An expired or cancelled link clears done, so the status falls back to the
                // waiting text and the message names which of the two happened.
                if (current is { } stale && stale.EffectiveState(DateTimeOffset.UtcNow) != "active")
                { done = null; lmv(stale.EffectiveState(DateTimeOffset.UtcNow) == "expired" ? t.WaitingExpired : t.WaitingCancelled); }
            }
            finally { busy = false; lmy(); }
        }

        internal async Task lne()
        {
            if (busy) return;
            // Cancelling takes two presses. The first only arms the confirmation and rebuilds the
            // panel, and the second sends the cancel. Disarming before the call means a failed
            // cancel needs two presses again.
            if (!cancelArmed) { cancelArmed = true; lmy(); return; }
            cancelArmed = false; busy = true; lmy();
            try
            {
                PayLinkCall call = await lmu.PayLinkCall("cancel", order, lnf);
                if (call is PayLinkCall.Refused refusal) { lmv(lmu.PayLinkRefusalText(refusal.Code)); return; }
                PayLinkView v = ((PayLinkCall.Ok)call).View;
                PayLinkView? prior = lmu._payLink is { } s && s.OrderId == order.OrderId ? s.View : null;
                lmu._payLink = (order.OrderId, v, DateTime.UtcNow, false);
                // A fresh operation id means the next issue from this dialog is sent as a new
                // operation, since lnc passes opId to the create call.
                current = v; done = null; opId = PosPayLink.NewOpId();
                lmu.Session.ShowFlash(t.Cancelled);
                lmu.PayLinkAdopt(order, prior, v);
            }
            finally { busy = false; lmy(); }
        }

        internal Task<PayLinkCall> lnf()
            => lmu.Ctl.PayLinkCancelAsync(order, lmu.Session.Life);

        internal void lng(object? sender, TextChangedEventArgs e) => lmv(null);

        /// <summary>
        /// The assignment's value is returned, so this always yields false.
        /// </summary>
        internal bool lnh(Task<bool> result) => open = false;
    }

    private sealed partial class akk
    {
        public string orderId; public OrderTakingView lno; public LocationInfo loc; public AdjustOrder order; public string from; public string country; public string? shiftId; public System.Text.Json.Nodes.JsonNode? raw; public AdjustOperator op; public bool isRu; public AdjustKktProbe? probe; public string to; public Avalonia.Controls.TextBox amount; public string code; public Avalonia.Controls.TextBox reasonText; public bool marked; public Avalonia.Controls.ContentControl refusal; public Avalonia.Controls.TextBlock leftText; public PosPaymentAdjustTexts t; public string money; public GarvoraDialog dlg; public System.Collections.Generic.IReadOnlyList<string> sources; public Avalonia.Controls.ContentControl fromHolder; public Avalonia.Controls.ContentControl toHolder; public PosPaymentAdjustSettings settings; public Avalonia.Controls.ContentControl reasonHolder; public Avalonia.Controls.ContentControl markHolder;

        internal bool lnp(PaymentAdjustDebt d) => d.OrderId == orderId;

        internal Task<System.Text.Json.Nodes.JsonObject?> lnq(string id, System.Threading.CancellationToken ct)
            => lno.Ctl.PaymentAdjustOrderAsync(loc.Id, id, ct);

        internal double lnr() => PosPaymentAdjust.Left(order.Tenders, order.Adjustments, from);

        internal AdjustGiven lns()
            => new()
            {
                Country = country,
                Online = lno.Session.Network.IsOnline(),
                Today = OrderTakingView.AdjustDayOf(null),
                CurrentShiftId = shiftId,
                Settings = raw,
                Operator = op,
                Kkt = isRu ? (probe?.Kkt ?? new AdjustKkt(null, false, false))
                           : new AdjustKkt(null, true, false),
                Order = order,
            };

        internal AdjustInput lnt(AdjustApprover? approver = null)
            => new(from, to, PosPaymentAdjust.ParseAmount(amount.Text), code,
                reasonText.Text, marked, approver);

        /// <summary>
        /// Cash to card without the mark is blocked: lnv keeps the primary button disabled for it.
        /// </summary>
        internal bool lnu() => from == "cash" && to == "card" && !marked;

        internal void lnv()
        {
            // Each re-check clears any earlier refusal before the remaining amount is recomputed.
            refusal.Content = null;
            leftText.Text = PosPaymentAdjustTexts.Fill(t.LeftHint, "amount", Price(lnr(), money));
            if (dlg is not null)
                dlg.IsPrimaryEnabled = !double.IsNaN(PosPaymentAdjust.ParseAmount(amount.Text))
                                       && to.Length > 0 && code is not null && !lnu();
        }
    }
}
