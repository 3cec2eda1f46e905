/*
 * Shows a modal sheet that pairs a phone with this station through a QR code and, once a phone
 * answers, lets the cashier confirm it, pick how it signs in, or decline. ShowAsync owns a
 * disposable handoff model and subscribes to its Changed event. It rebuilds the whole sheet body
 * from each view snapshot on the UI thread, while a one-second timer refreshes only the countdown
 * caption between rebuilds. Build maps the view's phase to one layout and hands the phone-answered
 * states to Pending and admin codes to Admin. The subscription and the timer live only while the
 * dialog is open.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Auth.UI;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Companions;

/// <summary>
/// Online QR handoff sheet. Two distinct jobs on one QR: pair the phone with this
/// station, and optionally restore a cashier/host session on the phone. Cashier
/// restore is explicit.
/// </summary>
public static class PhoneHandoffSheet
{
    /// <summary>
    /// Larger QR for reliable scans at low DPI; the quiet zone comes from the white
    /// padded border around the code.
    /// </summary>
    private const double QrSize = 340d;

    public static async Task ShowAsync(Control anchor, PosSession session, string app = "pos")
    {
        PhoneHandoffTexts t = PhoneHandoffTexts.ForLocale(session.Locale);
        PosStationTexts pst = PosStationTexts.ForLocale(session.Locale);
        // await using disposes the model when ShowAsync returns, which is after the finally block
        // has stopped the timer and unsubscribed.
        await using var model = PhoneHandoffSession.Model(session);
        // Rebuild only swaps this control's Content, so the scroll viewer and dialog stay the same
        // instances across every view change.
        var host = new ContentControl { IsTabStop = false, Focusable = false };
        // One caption instance is shared by the timer and every rebuild; Build places it in the
        // Showing layout, so the timer always writes to the caption on screen.
        var countdown = Ux.Caption("");

        // Each call builds a fresh body from the snapshot; the lambdas capture the session so
        // Build does not need it.
        void Rebuild(PhoneHandoffView v)
            => host.Content = Build(
                model, v, t, pst, countdown,
                x => PhoneHandoffSession.StationLine(session, x),
                code => PhoneHandoffSession.AdminUrl(session, code));

        var scroll = new ScrollViewer
        {
            Content = host,
            MaxHeight = 720,
            MinWidth = 480
        };

        var dialog = new GarvoraDialog
        {
            Title = t.HandoffTitle,
            Content = scroll,
            PrimaryText = pst.Close,
            PrimaryTestId = "pos-phone-handoff-close",
            ShowSecondary = false,
            CloseTestId = "pos-phone-handoff-dismiss"
        }.TestId("pos-phone-handoff");

        var tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Reads model.View on each tick instead of waiting for Changed, so the caption updates
        // every second even between model events.
        tick.Tick += (_, _) => countdown.Text = Countdown(model.View, t);
        void OnView(PhoneHandoffView v)
        {
            // The model fires from the poll/IPC thread; every control mutation must
            // be marshalled onto the Avalonia UI thread.
            Dispatcher.UIThread.Post(() => Rebuild(v));
        }
        // Subscribing before OpenAsync runs means no change raised by opening is missed.
        model.Changed += OnView;

        // Renders the starting view so the sheet has content before the model reports anything.
        Rebuild(model.View);
        // Not awaited: progress arrives only through Changed, and the dialog opens right away.
        model.OpenAsync(app, refreshLobby: true);
        tick.Start();
        try
        {
            // Returns when the dialog closes, by the close button or by dismissal.
            await GarvoraDialogs.ShowAsync(anchor, dialog);
        }
        finally
        {
            tick.Stop();
            model.Changed -= OnView;
        }
    }

    /// <summary>
    /// Blank outside Showing. With SecondsLeft 5 it gives ExpiresIn(5); at 0 or below it gives the
    /// expired text.
    /// </summary>
    private static string Countdown(PhoneHandoffView v, PhoneHandoffTexts t)
        => v.Phase == HandoffPhase.Showing
            ? v.SecondsLeft <= 0 ? t.QrExpired : t.ExpiresIn(v.SecondsLeft)
            : "";

    internal static Control Build(
        PhoneHandoffModel model,
        PhoneHandoffView v,
        PhoneHandoffTexts t,
        PosStationTexts pst,
        TextBlock countdown,
        Func<PhoneHandoffView, string> stationLine,
        Func<string, string> adminUrl)
    {
        var col = new StackPanel();
        // Every child after the first gets a top margin of 12, replacing whatever top margin it
        // had and keeping its other sides.
        void Add(Control e)
        {
            if (col.Children.Count > 0)
            {
                e.Margin = new Thickness(e.Margin.Left, 12, e.Margin.Right, e.Margin.Bottom);
            }
            col.Children.Add(e);
        }

        Add(Ux.Caption(t.HandoffIntro));
        Add(Ux.Group("pos-phone-handoff-station", Ux.Text(stationLine(v), "Garvora.Text.Section", bold: true), null));

        // App switch: a new QR replaces the one on screen. Only an idle sheet may
        // re-issue.
        bool idle = v.Phase is HandoffPhase.Unavailable or HandoffPhase.Showing or HandoffPhase.Done
            or HandoffPhase.Declined or HandoffPhase.Expired;
        // idle is false during Issuing, Checking, Ready, Working and Error, so a segment click
        // then does nothing; the selected segment follows v.App.
        Add(Ux.Segmented("pos-phone-handoff-app", t.HandoffApp,
        [
            (t.AppPos, v.App == "pos", () => { if (idle) model.NewQrAsync("pos"); }),
            (t.AppWaiter, v.App == "waiter", () => { if (idle) model.NewQrAsync("waiter"); }),
        ]));
        // Built once but added only by the branches that offer a new QR; it is disabled while Busy
        // and calls NewQrAsync without an app argument.
        var again = Ux.Button(t.NewQr, "pos-phone-handoff-issue", () => model.NewQrAsync(),
            ButtonKind.Normal, !v.Busy);

        switch (v.Phase)
        {
            case HandoffPhase.Unavailable:
                // Any mode other than NoBridge shows the station-off text.
                Add(Ux.Banner(v.Mode == StationMode.NoBridge ? t.NoBridge : t.StationOff,
                    BannerTone.Warning, "pos-phone-handoff-error"));
                break;

            case HandoffPhase.Issuing:
                Add(Ux.Caption(pst.QrPreparing));
                break;

            case HandoffPhase.Showing:
                countdown.Text = Countdown(v, t);
                // A null QrText is encoded as an empty payload.
                var seal = QrCode(v.QrText ?? "", QrSize, "pos-phone-handoff-qr-img");
                seal.HorizontalAlignment = HorizontalAlignment.Center;
                var qr = Ux.Column(8,
                [
                    seal,
                    Ux.Group("pos-phone-handoff-expires", countdown, null),
                    Ux.Caption(t.WaitingPhone)
                ]);
                // A plain-HTTP QR cannot be opened by a phone's camera app on its own.
                if (!v.QrHttps)
                {
                    qr.Children.Add(Ux.Banner(t.QrAppOnly, BannerTone.Info, "pos-phone-handoff-appform"));
                }
                qr.Children.Add(again);
                Add(Ux.Group("pos-phone-handoff-qr", qr, t.HandoffTitle));
                break;

            // Matches only when Pair is set; Checking, Ready or Working with no Pair fall through
            // to the default branch and show the error banner.
            case HandoffPhase.Checking or HandoffPhase.Ready or HandoffPhase.Working when v.Pair is { } p:
                Add(Pending(model, v, p, t, pst, adminUrl));
                break;

            case HandoffPhase.Done:
                // SignedIn that is null or false counts as paired only.
                Add(Ux.Banner(v.Done?.SignedIn == true ? t.DoneWithLogin : t.DonePaired,
                    BannerTone.Success, "pos-phone-handoff-done"));
                if (v.AdminCode is { } ac)
                {
                    Add(Admin(adminUrl, ac, t));
                }
                Add(again);
                break;

            case HandoffPhase.Declined:
                Add(Ux.Banner(t.Declined, BannerTone.Info, "pos-phone-handoff-declined"));
                Add(again);
                break;

            case HandoffPhase.Error:
            case HandoffPhase.Expired:
            default:
                // Without an error reason, the Error phase also shows the expired text.
                Add(Ux.Banner(v.Error is { } err ? pst.Reason(err) : t.QrExpired,
                    BannerTone.Error, "pos-phone-handoff-error"));
                Add(again);
                break;
        }

        return col;
    }

    private static Control Pending(
        PhoneHandoffModel model, PhoneHandoffView v, HandoffPair p, PhoneHandoffTexts t,
        PosStationTexts pst, Func<string, string> adminUrl)
    {
        // A null, empty or whitespace name falls back to the unnamed-phone label.
        string name = string.IsNullOrWhiteSpace(p.Name) ? pst.UnnamedPhone : p.Name!;
        // Huge and exact as display text so the cashier can compare the two screens
        // cheaply; the raw value also rides a group testid so automation can read it.
        var code = Ux.Text(p.ConfirmCode ?? "—", "Garvora.Text.Title", bold: true);
        // Overrides the title style's size so the code is large enough to compare against the
        // phone.
        code.FontSize = 40;
        code.HorizontalAlignment = HorizontalAlignment.Center;

        var col = Ux.Column(8,
        [
            Ux.Text(t.Asks(name), "Garvora.Text.Body", bold: true),
            Ux.Caption(t.CompareCode),
            Ux.Group("pos-phone-handoff-confirm-code", code, p.ConfirmCode ?? "")
        ]);
        // The sign-in line appears only when the device login carries a user code.
        if (p.DeviceLogin?.UserCode is { } userCode)
        {
            col.Children.Add(Ux.Group("pos-phone-handoff-login",
                Ux.Caption(t.LoginLine(userCode)), null));
        }

        // Confirm buttons work only in Ready and when not busy; in Checking and Working they
        // render disabled.
        bool actionable = v.Phase == HandoffPhase.Ready && !v.Busy;
        if (v.Phase == HandoffPhase.Checking)
        {
            col.Children.Add(Ux.Caption(t.Checking));
        }

        HandoffDecision? decision = v.Plan?.Decision;
        // Device and Self buttons appear only when the card flags them true; a null card leaves
        // only the None button.
        if (decision?.Action == HandoffAction.AskCashier)
        {
            // The cashier picks how the phone signs in.
            HandoffCard? card = v.Plan!.Card;
            var choices = new WrapPanel();
            if (card?.DeviceAllowed == true)
            {
                choices.Children.Add(Spaced(Ux.Button(t.AsDevice, "pos-phone-handoff-as-device",
                    () => model.ConfirmAsync(HandoffChoice.Device), ButtonKind.Primary, actionable)));
            }
            if (card?.SelfOk == true)
            {
                choices.Children.Add(Spaced(Ux.Button(t.AsSelf, "pos-phone-handoff-as-self",
                    () => model.ConfirmAsync(HandoffChoice.Self), ButtonKind.Tonal, actionable)));
            }
            // "Only this phone": pair without a sign-in.
            choices.Children.Add(Spaced(Ux.Button(t.AsNone, "pos-phone-handoff-as-none",
                () => model.ConfirmAsync(HandoffChoice.None), ButtonKind.Normal, actionable)));
            col.Children.Add(Ux.Group("pos-phone-handoff-ask",
                Ux.Column(6, [Ux.Section(t.AskAs), choices]), t.AskAs));
        }
        else
        {
            // Apply or Reload means the confirm also restores a session, so the label says so; any
            // other action or no plan gets the plain confirm label.
            bool restore = decision?.Action is HandoffAction.Apply or HandoffAction.Reload;
            col.Children.Add(Ux.Button(
                restore ? t.ConfirmPhoneAndLogin : t.ConfirmPhone,
                "pos-phone-handoff-approve", () => model.ConfirmAsync(), ButtonKind.Primary, actionable));
        }

        // A refused restore still leaves (or keeps) the pairing: surface the reason.
        if (decision?.Reason is { } reason && decision.Action is not (HandoffAction.Apply or HandoffAction.Reload))
        {
            // Shown only when a reason exists and the session will not be restored.
            col.Children.Add(Ux.Group("pos-phone-handoff-reason",
                Ux.Text(pst.Reason(reason), "Garvora.Text.Caption", wrap: true), null));
        }
        if (v.AdminCode is { } ac)
        {
            col.Children.Add(Admin(adminUrl, ac, t));
        }
        // Decline stays enabled throughout Checking, even while Busy, so the cashier can refuse
        // before the check finishes.
        col.Children.Add(Ux.Button(t.Decline, "pos-phone-handoff-decline",
            () => model.DeclineAsync(), ButtonKind.Quiet, actionable || v.Phase == HandoffPhase.Checking));
        return Ux.Group("pos-phone-handoff-pending", col, t.Asks(name));
    }

    private static Control Admin(Func<string, string> adminUrl, string code, PhoneHandoffTexts t)
    {
        // Uses a smaller 180 size than the pairing QR; the payload is the URL built from the admin
        // code.
        var qr = QrCode(adminUrl(code), 180, "pos-phone-handoff-admin-qr");
        qr.HorizontalAlignment = HorizontalAlignment.Center;
        return Ux.Group("pos-phone-handoff-admin",
            Ux.Column(6, [Ux.Caption(t.AdminLine(code)), qr]), t.AdminCodeAlt);
    }

    private static Control Spaced(Control e)
    {
        // Replaces any existing margin, giving an 8 gap to the right and below so wrapped buttons
        // do not touch.
        e.Margin = new Thickness(0, 0, 8, 8);
        return e;
    }

    private static Control QrCode(string text, double size, string testId)
    {
        var qr = new QrCodeView { Payload = text, Width = size, Height = size };
        // The 10 padding on white adds the quiet zone, so the framed code is size + 20 across, for
        // example 360 for the 340 pairing QR.
        var framed = new Border { Background = Brushes.White, Padding = new Thickness(10), CornerRadius = new CornerRadius(8), Child = qr };
        return Ux.Group(testId, framed, "QR");
    }
}
