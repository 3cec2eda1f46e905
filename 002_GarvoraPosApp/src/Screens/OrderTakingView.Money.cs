/*
 * Lets the cashier create, show, check and cancel a pay-by-link for the saved order, all inside
 * one dialog. The local functions share captured state: the chosen channel, a busy flag, a two-tap
 * cancel flag, the current link view and an operation id. Each action sets busy, calls the
 * controller, updates that state and the view-wide `_payLink` cache, then calls Paint. Paint
 * rebuilds either the request form or the live-link result from that state. The same file also
 * holds small helpers for the online-payment check, the reason chip's owner and reloading
 * appointments.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Garvora.Core.Models;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Data;
using Garvora.Pos.Money.PayLink;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

/// <summary>Денежные куски экрана заказа: отказ баннером, окно оплаты по ссылке, недостающие поля чипов.</summary>
public sealed partial class OrderTakingView
{
    /// <summary>Отказ (проверка карты, ввод): красный баннер.</summary>
    private static Control RefusalBanner(string text) => Ux.Banner(text, BannerTone.Error, Ux.Id("pos-giftcard-balance-refused"));

    /// <summary>
    /// Оплата по ссылке: выбор канала (+ e-mail/телефон, если канал требует); дальше — итог выпуска: QR/ссылка,
    /// копирование, проверка и отмена (отмена — в два нажатия).
    /// </summary>
    private async Task PayLinkAsync()
    {
        var t = PayLinkTexts;
        // A ticket not yet saved has no bill to link: the cashier is told so rather than the tap doing nothing.
        if (_ui.TargetOrder is not { } order)
        {
            Session.ShowFlash(t.SaveFirst);
            return;
        }
        // The amount due is the order total minus what is already paid.
        var currency = _ui.Currency;
        // К оплате по ссылке — остаток счёта: аванс и доли, уже внесённые, ссылка не берёт.
        double paid;
        // The paid amount becomes 0 when the load returns nothing or throws HttpRequestException,
        // and the full total is then shown. Any other exception leaves the method.
        try { paid = (double?)(await Ctl.LoadOrderForGateAsync(order.OrderId, Session.Life))?["paidAmount"] ?? 0; }
        catch (System.Net.Http.HttpRequestException) { paid = 0; }
        string[] channels = ["link", "email", "sms"];
        var channel = "link";
        var busy = false;
        var cancelArmed = false;
        PayLinkView? done = null;
        // A link cached for this same order is shown again when the dialog is reopened. A cached
        // link for another order is ignored.
        PayLinkView? current = _payLink is { } s0 && s0.Loc == order.OrderId ? s0.View : null;
        // The same opId is passed to every create call until a successful cancel replaces it.
        var opId = PosPayLink.NewOpId();
        var formBox = new StackPanel();
        var resultBox = new StackPanel();
        var error = new ContentControl { IsTabStop = false, Focusable = false };
        var contact = Ux.Input(Ux.Id("pos-pay-link-contact"), t.Email, "", maxLength: 80);
        var contactBox = Ux.Labeled(t.Email, contact);
        GarvoraDialog? dlg = null;

        // A link counts only while its effective state right now is "active". An expired or
        // cancelled view sends Paint back to the form.
        PayLinkView? Live() => current is { } c && c.EffectiveState(DateTimeOffset.UtcNow) == "active" ? c : null;
        void Say(string? text) => error.Content = text is null ? null : Ux.Banner(text, BannerTone.Error, Ux.Id("pos-pay-link-error"));

        void Paint()
        {
            var live = Live();
            // Both boxes are cleared, so only the one filled below shows anything.
            formBox.Children.Clear(); resultBox.Children.Clear();
            if (live is null)
            {
                formBox.Children.Add(Ux.Caption(t.Intro));
                formBox.Children.Add(Ux.Group("pos-pay-link-amount",
                    Ux.Text(PosPayLinkTexts.Fill(t.AmountLine, "amount", Ux.Price(order.TotalAmount - paid, currency)), "Garvora.Text.Title", bold: true)));
                var chips = new WrapPanel();
                foreach (var ch in channels)
                {
                    var cc = ch;
                    // A chip tap switches the channel, clears any error and rebuilds the form so
                    // the highlight follows the tap.
                    var chip = Ux.Chip(t.ChannelLabel(ch), ch == channel, Ux.Id("pos-pay-link-channel-" + ch), () => { channel = cc; Say(null); Paint(); });
                    chip.Margin = new Avalonia.Thickness(0, 0, 6, 6);
                    chips.Children.Add(chip);
                }
                formBox.Children.Add(Ux.Labeled(t.Channel, Ux.Group("pos-pay-link-channels", chips, t.Channel)));
                if (PosPayLink.NeedsContact(channel))
                {
                    var need = channel == "email" ? t.Email : t.Phone;
                    Avalonia.Automation.AutomationProperties.SetName(contact, need);
                    contact.PlaceholderText = channel == "email" ? t.EmailPlaceholder : t.PhonePlaceholder;
                    // The contact field and its label are reused across channels. Only the label,
                    // accessible name and placeholder change, and typed text is kept.
                    if (contactBox.Children[0] is TextBlock ttl) ttl.Text = need;
                    formBox.Children.Add(contactBox);
                }
                formBox.Children.Add(Ux.Button(busy ? t.Sending : t.Send, Ux.Id("pos-pay-link-send"), () => _ = SendAsync(), ButtonKind.Primary, !busy));
                DefaultChildMargins(formBox);
                return;
            }
            // done is set only by a send in this dialog. A link taken from the cache shows the
            // waiting text with its expiry time instead.
            var how = done is not null
                ? done.Channel switch { "email" => t.SentEmail, "sms" => t.SentSms, _ => t.Issued }
                : PosPayLinkTexts.Fill(t.Waiting, "time", PayLinkTime(live.ExpiresAt));
            resultBox.Children.Add(Ux.Group("pos-pay-link-result", Ux.Text(how, "Garvora.Text.Body", bold: true), live.EffectiveState(DateTimeOffset.UtcNow)));
            if (live.Url is { Length: > 0 } url)
            {
                var qr = QrCode(url, 200, "pos-pay-link-qr");
                qr.HorizontalAlignment = HorizontalAlignment.Center;
                resultBox.Children.Add(qr);
                resultBox.Children.Add(Ux.Group("pos-pay-link-url", Ux.Caption(url)));
                resultBox.Children.Add(Ux.Button(t.Copy, Ux.Id("pos-pay-link-copy"), () => _ = PayLinkCopyAsync(url, t), ButtonKind.Normal, true));
                resultBox.Children.Add(Ux.Caption(t.QrHint));
            }
            var actions = new WrapPanel();
            var check = Ux.Button(t.Check, Ux.Id("pos-pay-link-check"), () => _ = CheckAsync(), ButtonKind.Normal, !busy);
            check.Margin = new Avalonia.Thickness(0, 0, 6, 6);
            actions.Children.Add(check);
            var cancel = Ux.Button(t.CancelLink, Ux.Id("pos-pay-link-cancel"), () => _ = CancelAsync(), ButtonKind.Danger, !busy);
            cancel.Margin = new Avalonia.Thickness(0, 0, 6, 6);
            actions.Children.Add(cancel);
            resultBox.Children.Add(actions);
            if (cancelArmed) resultBox.Children.Add(Ux.Group("pos-pay-link-cancel-confirm", DangerText(t.CancelConfirm)));
            resultBox.Children.Add(Ux.Caption(t.Frozen));
            DefaultChildMargins(resultBox);
        }

        async Task SendAsync()
        {
            if (busy) return;
            Say(null);
            // Checks that need no server, using online state, channel and contact, refuse before
            // busy is set or any call is made.
            if (PosPayLink.LocalRefusal(Session.Network.IsOnline(), channel, contact.Text) is { } local) { Say(PayLinkRefusalText(local)); return; }
            busy = true; Paint();
            try
            {
                var url = await Ctl.PayLinkOrderUrlAsync(order, Session.Locale, Session.Life);
                // When both the order URL and PayLinkServer are null, the create call is skipped
                // and the generic error is shown.
                if (url is null && PayLinkServer is null) { Say(t.Error); return; }
                var call = await PayLinkCall("create", order,
                    () => Ctl.PayLinkCreateAsync(order, channel, contact.Text, null, Session.Locale, url, opId, Session.Life));
                if (call is PayLinkCall.Refused refusal) { Say(PayLinkRefusalText(refusal.Code)); return; }
                // Any result other than Refused is cast to Ok. If that cast fails, the exception
                // is caught below and shown as the generic error.
                var v = ((PayLinkCall.Ok)call).View;
                done = current = v;
                // The prior view is read before `_payLink` is overwritten, so PayLinkAdopt
                // receives both the old and the new link.
                var prior = _payLink is { } s && s.Loc == order.OrderId ? s.View : null;
                _payLink = (order.OrderId, v, DateTime.UtcNow, false);
                PayLinkAdopt(order, prior, v);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Session.Log.Error("pay-link", "выпуск ссылки", ex);
                Say(t.Error);
            }
            finally { busy = false; Paint(); }
        }

        // The finally blocks clear busy and repaint even after the early returns inside try.
        async Task CheckAsync()
        {
            if (busy) return;
            busy = true; Paint();
            try
            {
                await PayLinkRefreshAsync(order);
                // The refresh may have replaced the cached view. It is used only if it still
                // belongs to this order.
                current = _payLink is { } s && s.Loc == order.OrderId ? s.View : current;
                // Оплаченная ссылка закрывает окно.
                if (current?.State == "paid") { dlg?.RequestClose(true); return; }
                // Any non-active state other than "expired" is reported with the cancelled text.
                if (current is { } stale && stale.EffectiveState(DateTimeOffset.UtcNow) is var st && st != "active")
                { done = null; Say(st == "expired" ? t.WaitingExpired : t.WaitingCancelled); }
            }
            finally { busy = false; Paint(); }
        }

        async Task CancelAsync()
        {
            // While busy, a tap neither arms nor cancels.
            if (busy) return;
            // Отмена в два нажатия: первое только взводит подтверждение.
            if (!cancelArmed) { cancelArmed = true; Paint(); return; }
            // The armed flag is cleared before the call, so a failed cancel needs two taps again.
            cancelArmed = false; busy = true; Paint();
            try
            {
                var call = await PayLinkCall("cancel", order, () => Ctl.PayLinkCancelAsync(order, Session.Life));
                if (call is PayLinkCall.Refused refusal) { Say(PayLinkRefusalText(refusal.Code)); return; }
                var v = ((PayLinkCall.Ok)call).View;
                var prior = _payLink is { } s && s.Loc == order.OrderId ? s.View : null;
                _payLink = (order.OrderId, v, DateTime.UtcNow, false);
                // A fresh opId means the next send is a separate create call and does not reuse
                // the cancelled link's operation id.
                current = v; done = null; opId = PosPayLink.NewOpId();
                Session.ShowFlash(t.Cancelled);
                PayLinkAdopt(order, prior, v);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Session.Log.Error("pay-link", "отмена ссылки", ex);
                Say(t.Error);
            }
            finally { busy = false; Paint(); }
        }

        // Typing in the contact field clears the error banner.
        contact.TextChanged += (_, _) => Say(null);
        Paint();
        dlg = new GarvoraDialog
        {
            Title = "🔗 " + t.Command,
            Content = Ux.Column(8, formBox, resultBox, error),
            PrimaryText = Qr.Close,
            ShowSecondary = false,
            PrimaryTestId = Ux.Id("pos-pay-link-close"),
        }.TestId("pos-pay-link-dialog");
        // The dialog is created after the local functions. CheckAsync reaches it through dlg?.
        // when a paid link closes the window.
        await GarvoraDialogs.ShowAsync(this, dlg);
        // After the dialog closes, the order screen is redrawn so any adopted link change shows.
        QueueRender();
    }

    private sealed partial class QrPay
    {
        /// <summary>Оплата заказа пришла онлайн (страница оплаты), а не кассой.</summary>
        internal static bool IsOnlinePart(Garvora.Core.Models.OrderPartialPayment p) => Garvora.Pos.Money.QrPayFlow.IsOnline(p.Method);
    }

    private sealed partial class ReasonChip
    {
        // Поле причины и перерисовка окна, чей это чип; подпись чипа.
        internal (TextBox reasonInput, Action repaint) owner;
        internal string label = "";
    }

    private sealed partial class AppointmentPicker
    {
        /// <summary>Перечитывает записи точки; ошибка чтения — «Повторить».</summary>
        private async Task ReloadAsync()
        {
            // render runs first with list null and failed false, the state shown while the read is
            // in flight.
            failed = false;
            list = null;
            render();
            try
            {
                list = await new ReservationsRepository(v.Session.Storage, v.Session.Auth.Sessions).FetchReservationsAsync(loc.Id, v.Session.Life);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                v.Session.Log.Warn("appointment-picker", "записи точки", e);
                failed = true;
            }
            // This second render runs after success and after a logged failure. A cancellation
            // escapes without it.
            render();
        }
    }
}
