/*
 * Shows a modal dialog that sends a receipt by email or SMS, or fetches a receipt link and draws
 * it as a QR code. ShowAsync builds the controls, opens the dialog without waiting, and only then
 * awaits the receipt resolver, so the dialog is already visible while loading. Its local functions
 * share captured state (receipt, busy, error, done, link, attempts, open), and Render rebuilds the
 * header, status and QR sections from that state after each change. The busy marker lets only one
 * send or link request run at a time, and open stops re-rendering once the dialog has closed.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Auth.UI;
using Garvora.Core.Config;
using Garvora.Core.Support;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Money;
using Garvora.UI.Controls;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Pos.App.Screens;

/// <summary>Диалог отправки чека.</summary>
internal static class ReceiptSendDialog
{
    /// <summary>
    /// When set, its result replaces session.Money as the transport given to ReceiptSendClient;
    /// when null, session.Money is used.
    /// </summary>
    internal static Func<PosSession, MoneyPost>? PostOverride { get; set; }

    /// <summary>
    /// <paramref name="resolve"/> отдаёт чек. <paramref name="qr"/> — сразу запросить ссылку и рисовать QR.
    /// </summary>
    public static async Task ShowAsync(
        Control anchor, PosSession session, string locationId,
        Func<CancellationToken, Task<Receipt?>> resolve, bool qr = false)
    {
        var t = ReceiptSendTexts.ForLocale(session.Locale);
        // SMS is offered only for the Business circuit, and the same flag is passed to every email
        // and SMS send.
        var sms = ReceiptSendRules.SmsAvailable(session.Auth.Sessions.CurrentCircuit == BrandCircuit.Business);
        // Falls back from the requested location to the current one and may end up null; it drives
        // the RU note and phone parsing.
        var country = session.Location(locationId)?.Country ?? session.CurrentLocation?.Country;
        bool ru = ReceiptSendRules.IsRu(country);
        var client = new ReceiptSendClient(PostOverride?.Invoke(session) ?? session.Money);
        Receipt? receipt = null;
        bool loading = true;
        string? busy = null;             // занятый канал или "link"
        ReceiptSendError? error = null;
        string? done = null;
        string? link = null;
        // Counts successful sends per "channel|contact" key and feeds OpId, so a retry after a
        // failure reuses the op id while a repeat after success gets a new one (first send attempt
        // 0, next 1).
        var attempts = new Dictionary<string, int>(StringComparer.Ordinal);
        // Cleared after the dialog closes so late request completions skip Render.
        bool open = true;

        var email = Ux.Input(Ux.Id("pos-receipt-send-email"), t.EmailLabel!);
        var phone = Ux.Input(Ux.Id("pos-receipt-send-phone-number"), t.PhoneLabel!);
        Button? sendEmail = null, sendSms = null;
        var head = new StackPanel();
        var status = new StackPanel();
        var qrHost = new StackPanel();
        sendEmail = Ux.Button(t.SendEmail!, Ux.Id("pos-receipt-send-email-go"), () => SendAsync(ReceiptSendChannel.Email));
        sendSms = Ux.Button(t.SendSms!, Ux.Id("pos-receipt-send-sms-go"), () => SendAsync(ReceiptSendChannel.Sms));

        // Поля не растягиваются на всю ширину модала.
        var content = new StackPanel { MaxWidth = 480 };
        content.Children.Add(head);
        content.Children.Add(Ux.Labeled(t.EmailLabel!, Ux.Row(Grow(email), Gap(sendEmail))));
        if (sms)
            content.Children.Add(Ux.Labeled(t.PhoneLabel!, Ux.Row(Grow(phone), Gap(sendSms))));
        else
            content.Children.Add(Ux.Caption(t.SmsUnavailable!));
        if (ru) content.Children.Add(Pad(Ux.Caption(t.RuCopyNote!)));
        content.Children.Add(status);

        var qrTitle = Ux.Section(t.QrTitle!);
        qrTitle.Margin = new Thickness(0, 12, 0, 0);
        content.Children.Add(qrTitle);
        content.Children.Add(Ux.Caption(t.QrHint!));
        content.Children.Add(qrHost);

        Watch(email, ReceiptSendChannel.Email);
        Watch(phone, ReceiptSendChannel.Sms);
        // First render happens with no receipt and loading true, so the header shows the loading
        // caption and both send buttons are disabled.
        Render();

        var dialog = new GarvoraDialog
        {
            Title = "✉️ " + t.Title!, Content = content,
            PrimaryText = t.Close!, ShowSecondary = false,
            PrimaryTestId = Ux.Id("pos-receipt-send-close"),
        }.TestId("pos-receipt-send-modal");

        // Not awaited here, so the receipt can be resolved while the dialog is on screen; awaited
        // below.
        var shown = GarvoraDialogs.ShowAsync(anchor, dialog);
        try
        {
            // Cancellation is not caught and leaves ShowAsync; other failures are logged and leave
            // receipt null, which Render shows as not found.
            receipt = await resolve(session.Life);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            session.Log.Warn("receipt-send", "чек к отправке: реестр", ex);
        }
        loading = false;
        if (open) Render();
        // Fire-and-forget: with qr set, the link is requested as soon as a sendable receipt is
        // known.
        if (qr && open && ReceiptSendRules.Sendable(receipt)) _ = ShowQrAsync();
        await shown;
        open = false;

        async Task SendAsync(ReceiptSendChannel channel)
        {
            // Ignored while any request is in flight or the receipt cannot be sent yet.
            if (receipt is not { } r || !ReceiptSendRules.Sendable(r) || busy is not null) return;
            ReceiptContact? contact = channel == ReceiptSendChannel.Email ? CurrentEmail() : CurrentPhone();
            if (contact is null) return;
            string key = $"{channel}|{contact.Value}";
            int attempt = attempts.GetValueOrDefault(key);
            busy = ReceiptSendRules.Wire(channel); error = null; Render();
            try
            {
                var r2 = await client.SendAsync(
                    r.LocationId, r.Id, channel, contact.Value, session.Locale,
                    ReceiptSendRules.OpId(r.Id, channel, contact.Value, attempt), sms, session.Life);
                // Incremented only on success, so a failed attempt is retried with the same op id.
                attempts[key] = attempt + 1;
                // The server's masked recipient is preferred; otherwise the contact is masked
                // locally.
                string to = r2.ToMasked ?? ReceiptSendRules.Mask(contact);
                // Fills three placeholders: the recipient, the send count reported by the server,
                // and the per-channel limit.
                done = ReceiptSendTexts.Fill(
                    ReceiptSendTexts.Fill(ReceiptSendTexts.Fill(t.SentTo!, "to", to),
                        "n", r2.Sent.ToString(CultureInfo.InvariantCulture)),
                    "max", ReceiptSendRules.SendMax(channel).ToString(CultureInfo.InvariantCulture));
                // A link returned by a send is kept so the QR appears without a separate fetch.
                if (r2.Link is { } l) link = l;
                session.ShowFlash(ReceiptSendTexts.Fill(t.DeliveredCopy!, "to", to));
            }
            catch (ReceiptSendFailure f) { error = f.Reason; }
            catch (OperationCanceledException) { return; }
            finally { busy = null; }
            if (open) Render();
        }

        async Task ShowQrAsync()
        {
            if (receipt is not { } r || !ReceiptSendRules.Sendable(r) || busy is not null) return;
            busy = "link"; error = null; Render();
            try
            {
                // The link channel carries no contact and no op id.
                var r2 = await client.SendAsync(r.LocationId, r.Id, ReceiptSendChannel.Link, null,
                    session.Locale, null, true, session.Life);
                link = r2.Link;
                // A response without a link counts as a fetch failure.
                if (link is null) error = ReceiptSendError.FetchFailed;
            }
            catch (ReceiptSendFailure f) { error = f.Reason; }
            catch (OperationCanceledException) { return; }
            finally { busy = null; }
            if (open) Render();
        }

        async Task CopyLinkAsync(string url)
        {
            try
            {
                // Without a clipboard the copy silently does nothing; clipboard errors are only
                // logged.
                var clipboard = TopLevel.GetTopLevel(anchor)?.Clipboard;
                if (clipboard is null) return;
                await clipboard.SetTextAsync(url);
                session.ShowFlash(t.LinkCopied!);
            }
            catch (Exception ex)
            {
                session.Log.Warn("receipt-send", "ссылка в буфер", ex);
            }
        }

        // Clears and refills the header, status and QR panels each time; buttons and banners are
        // recreated rather than updated.
        void Render()
        {
            head.Children.Clear();
            if (receipt is { } r)
            {
                // Numbers of zero or below show as a dash, e.g. 0 → "—", 17 → "17".
                string num = r.Number <= 0
                    ? "—"
                    : r.Number.ToString(CultureInfo.InvariantCulture);
                head.Children.Add(Ux.Text(
                    ReceiptSendTexts.Fill(t.ReceiptLine!, "num", num)
                        + " · " + Ux.Price(r.Total, r.Currency ?? session.CurrencyOf(locationId))
                        + " · " + Ux.IsoDateTime(r.IssuedAt),
                    "Garvora.Text.Body", null, true, true));
                if (!ReceiptSendRules.Sendable(r))
                    head.Children.Add(Ux.Banner(t.PendingReceipt!, BannerTone.Warning));
            }
            else
                head.Children.Add(Ux.Caption(loading ? t.Loading! : t.ErrorReceiptNotFound!));

            // A button is enabled only for a sendable receipt, with no request in flight and a
            // field that parses as a contact of that channel's kind.
            sendEmail.IsEnabled = ReceiptSendRules.Sendable(receipt) && busy is null && CurrentEmail() is not null;
            sendSms.IsEnabled = ReceiptSendRules.Sendable(receipt) && busy is null && CurrentPhone() is not null;

            status.Children.Clear();
            if (done is not null)
                status.Children.Add(Pad<Control>(Ux.Banner("✉️ " + done, BannerTone.Success,
                    "pos-receipt-send-done")));
            if (error is { } e)
                status.Children.Add(Pad<Control>(Ux.Banner("⚠ " + t.Error(e), BannerTone.Error,
                    "pos-receipt-send-error")));

            qrHost.Children.Clear();
            // With a link: a 220-unit QR plus a copy button. Without one: a show button that reads
            // Loading while the link request runs.
            if (link is { } url)
            {
                var img = QrImage(url, 220);
                img.HorizontalAlignment = HorizontalAlignment.Left;
                img.Margin = new Thickness(0, 8, 0, 0);
                qrHost.Children.Add(img);
                var copy = Ux.Button(t.CopyLink!, Ux.Id("pos-receipt-send-copy-link"), () => CopyLinkAsync(url));
                copy.HorizontalAlignment = HorizontalAlignment.Left;
                copy.Margin = new Thickness(0, 8, 0, 0);
                qrHost.Children.Add(copy);
            }
            else
            {
                var show = Ux.Button(busy == "link" ? t.Loading! : t.QrShow!,
                    Ux.Id("pos-receipt-send-qr-show"), () => ShowQrAsync(),
                    ButtonKind.Normal, ReceiptSendRules.Sendable(receipt) && busy is null);
                show.HorizontalAlignment = HorizontalAlignment.Left;
                show.Margin = new Thickness(0, 8, 0, 0);
                qrHost.Children.Add(show);
            }
        }

        // Enter в поле отправляет, как кнопка.
        void Watch(TextBox box, ReceiptSendChannel channel)
        {
            // Re-renders on every keystroke so button enablement tracks whether the input is
            // valid.
            box.TextChanged += (_, _) => Render();
            // Tunnel routing lets this handler see Enter before the TextBox does; marking it
            // handled stops further processing.
            box.AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                if (e.Key != Key.Enter) return;
                e.Handled = true;
                _ = SendAsync(channel);
            }, RoutingStrategies.Tunnel, handledEventsToo: false);
        }

        // Email is parsed without a country and phone with it; a result of the wrong kind counts
        // as no contact.
        ReceiptContact? CurrentEmail()
            => ReceiptSendRules.Parse(email.Text ?? "", null) is { Kind: ReceiptContactKind.Email } c ? c : null;
        ReceiptContact? CurrentPhone()
            => ReceiptSendRules.Parse(phone.Text, country) is { Kind: ReceiptContactKind.Phone } c ? c : null;
    }

    /// <summary>
    /// Minimum width for the input fields.
    /// </summary>
    private static T Grow<T>(T box) where T : Control { box.MinWidth = 260; return box; }
    /// <summary>
    /// Spaces the send button from its field and aligns it to the field's bottom.
    /// </summary>
    private static T Gap<T>(T e) where T : Control
    { e.Margin = new Thickness(8, 0, 0, 0); e.VerticalAlignment = VerticalAlignment.Bottom; return e; }
    private static T Pad<T>(T e) where T : Control { e.Margin = new Thickness(0, 8, 0, 0); return e; }

    /// <summary>
    /// The QR code is drawn on a padded white rounded border.
    /// </summary>
    private static Control QrImage(string text, double size)
        => Ux.Group("pos-receipt-send-qr-img", new Border
        {
            Background = Brushes.White, Padding = new Thickness(8), CornerRadius = new CornerRadius(8),
            Child = new QrCodeView { Payload = text, Width = size, Height = size },
        }, "QR");
}
