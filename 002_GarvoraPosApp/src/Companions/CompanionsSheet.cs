/*
 * Builds the station companion UI: a modal sheet for pairing, confirming and revoking linked
 * phones, and a compact bar shown elsewhere. ShowAsync subscribes to the hub's Changed event and
 * starts watching, a one-second timer and a money panel, then awaits the dialog and undoes all of
 * these in finally. Each change rebuilds the sheet body through Build, which renders one
 * StationHubView snapshot. Build's buttons only call hub methods; their results come back as a new
 * view through Changed. CompanionsBar reads the same kind of view to show either a pending prompt
 * or a connected count.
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
using Garvora.UI.Localization;

namespace Garvora.Pos.App.Companions;

/// <summary>
/// The Companions sheet — pair, confirm and revoke the phones linked to this station.
/// Everything live goes through the station hub. Pending pairings show a confirmation
/// code, and revoking a device runs through <see cref="GarvoraDialogs.ConfirmIrreversibleAsync"/>.
/// </summary>
public static class CompanionsSheet
{
    /// <summary>Open the sheet and watch the hub for as long as it stays open.</summary>
    public static async Task ShowAsync(Control anchor, PosSession session)
    {
        var hub = session.Companions;
        var t = PosStationTexts.ForLocale(session.Locale);

        // Only this host's Content is replaced on each refresh, so the handoff button, money panel
        // and outcome card above and below it keep their controls across rebuilds.
        var host = new ContentControl { IsTabStop = false, Focusable = false };
        // One TextBlock is reused by every rebuilt body so the timer can update its text each
        // second without rebuilding the sheet.
        var countdown = Ux.Caption("");
        var outcomeInput = Ux.Input("pos-station-outcome-input", t.OutcomeHint);
        // The station feed names who signed in on a device by staff id only; the staff directory gives the name.
        IReadOnlyList<Garvora.Core.Models.EmployeeEntry> staff = [];
        // Returns the directory name only when a matching entry has a non-empty name; otherwise
        // the raw id. Until the staff load finishes the list is empty, so ids show. For example,
        // id "s1" with Name "" yields "s1".
        string? nameOf(string? id) => staff.FirstOrDefault(e => e.Sub == id)?.Name is { Length: > 0 } n ? n : id;

        var money = new CompanionsMoney(anchor, session);
        var take = Ux.Button(
            "📱 " + PhoneHandoffTexts.ForLocale(session.Locale).HandoffTitle,
            "pos-station-handoff",
            () => PhoneHandoffSheet.ShowAsync(anchor, session, "pos"),
            ButtonKind.Primary, true);
        var outcomeLines = new StackPanel();
        // Check sends the typed text, or "" when Text is null, to the hub; results appear later as
        // v.Outcomes lines.
        var outcomeCard = Ux.Group("pos-station-outcome", Ux.Column(6,
            Ux.Section(t.OutcomeTitle),
            Ux.Row(Ux.Wide(outcomeInput),
                Ux.Button(t.OutcomeCheck, "pos-station-outcome-check",
                    () => hub.CheckOutcomeAsync(outcomeInput.Text ?? "", default))),
            outcomeLines), t.OutcomeTitle);

        // The outcome lines are cleared and rebuilt from the view every time, so repeated
        // refreshes never duplicate them.
        void refresh(StationHubView v)
        {
            host.Content = Build(anchor, session, v, t, countdown, nameOf);
            take.IsVisible = v.Mode == StationMode.On;
            money.SetMode(v.Mode);
            outcomeLines.Children.Clear();
            foreach (var o in v.Outcomes)
                outcomeLines.Children.Add(Ux.Group("pos-station-outcome-" + o.OpId,
                    Ux.Text(o.OpId + " — " + t.OutcomeLine(o), "Garvora.Text.Caption"),
                    null));
        }

        // The handler only posts the refresh to the UI thread, so Changed can be raised from any
        // thread without touching controls there.
        void onChanged(StationHubView v) => Dispatcher.UIThread.Post(() => refresh(v));
        // Recomputes the caption from a copy of the current view with Now set to the current Unix
        // seconds, so it follows the wall clock between hub updates.
        void tick(object? _, EventArgs _e) =>
            countdown.Text = CountdownText(hub.View with { Now = DateTimeOffset.UtcNow.ToUnixTimeSeconds() }, t);

        var scroll = new ScrollViewer
        {
            Content = Ux.Column(12, take, host, money.Root, outcomeCard),
            MaxHeight = 640,
            MinWidth = 460,
        };
        var dialog = new GarvoraDialog
        {
            Title = t.Title,
            Content = scroll,
            PrimaryText = t.Close,
            PrimaryTestId = "pos-station-close",
            ShowSecondary = false,
            CloseTestId = "pos-station-dismiss",
        }.TestId("pos-station-sheet");

        // DispatcherTimer ticks on the UI thread, so tick may set countdown.Text directly.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += tick;

        // Subscribing before the first refresh means a change raised right after hub.View is read
        // still triggers a rebuild.
        hub.Changed += onChanged;
        refresh(hub.View);
        // The staff load is not awaited, so the dialog opens at once; names replace ids when it
        // completes.
        _ = LoadStaffAsync();
        hub.Watch(true);
        money.Attach();
        timer.Start();
        // The finally block stops the timer, detaches the money panel, unsubscribes and stops
        // watching even if showing the dialog throws.
        try
        {
            await GarvoraDialogs.ShowAsync(anchor, dialog);
        }
        finally
        {
            timer.Stop();
            money.Detach();
            hub.Changed -= onChanged;
            hub.Watch(false);
        }

        async Task LoadStaffAsync()
        {
            // Only these exception types are swallowed. On any of them, staff stays empty and raw
            // ids keep showing.
            try { staff = await session.Staff.EmployeesAsync(session.Life); }
            catch (Exception e) when (e is IOException or InvalidOperationException or HttpRequestException or OperationCanceledException) { return; }
            // staff is assigned before this post, so the refresh uses the loaded directory with
            // whatever view the hub holds by then.
            Dispatcher.UIThread.Post(() => refresh(hub.View));
        }
    }

    /// <summary>The countdown line under the QR code.</summary>
    internal static string CountdownText(StationHubView v, PosStationTexts t) => v.QrState switch
    {
        null => "",
        "pending_confirmation" => t.QrScanned,
        _ when v.QrSecondsLeft > 0 => t.ExpiresIn(v.QrSecondsLeft),
        _ => t.QrPreparing,
    };

    /// <summary>
    /// This overload takes the hub and register name from the session before building.
    /// </summary>
    internal static Control Build(Control anchor, PosSession session,
        StationHubView v, PosStationTexts t, TextBlock countdown, Func<string?, string?>? nameOf = null) =>
        Build(anchor, session.Companions, v, t, countdown, session.RegisterName, nameOf);

    internal static Control Build(Control anchor, PosStationHub hub,
        StationHubView v, PosStationTexts t, TextBlock countdown, string? registerName = null, Func<string?, string?>? nameOf = null)
    {
        var col = new StackPanel();
        // Every child except the first gets a top margin of 12; its other margins are kept.
        void add(Control c)
        {
            if (col.Children.Count > 0) c.Margin = new Thickness(c.Margin.Left, 12, c.Margin.Right, c.Margin.Bottom);
            col.Children.Add(c);
        }

        // In NoBridge, Unknown and Off the body is a single banner. Unknown shows the QR-preparing
        // text. Only other modes reach the QR, pending and device sections.
        switch (v.Mode)
        {
            case StationMode.NoBridge:
                add(Ux.Banner(t.ModeNoBridge, Garvora.Pos.App.Ui.BannerTone.Warning, "pos-station-mode"));
                return col;
            case StationMode.Unknown:
            case StationMode.Off:
                add(Ux.Banner(v.Mode == StationMode.Off ? t.ModeOff : t.QrPreparing,
                    Garvora.Pos.App.Ui.BannerTone.Info, "pos-station-mode"));
                return col;
        }

        add(Ux.Caption(t.ServiceNote));

        // An error banner replaces the notice; the notice shows only when its text is non-empty.
        if (v.Error is { } err)
            add(Ux.Banner(t.Reason(err), Garvora.Pos.App.Ui.BannerTone.Error, "pos-station-error"));
        else if (t.Notice(v.Notice) is { Length: > 0 } notice)
            add(Ux.Banner(notice, Garvora.Pos.App.Ui.BannerTone.Success, "pos-station-notice"));

        // Which app the next QR admits as.
        var app = v.Qr?.App ?? "waiter";
        // The selected option follows the current QR's app, or "waiter" when there is no QR.
        // Picking an option requests a new QR for that app.
        add(Ux.Segmented("pos-station-qr-app", t.QrFor,
            [(t.QrFor + " " + t.AppWaiter, app == "waiter", () => hub.NewQrAsync("waiter")),
             (t.QrFor + " " + t.AppPos, app == "pos", () => hub.NewQrAsync("pos"))]));

        // The caption is set during the build so it is correct before the first tick.
        countdown.Text = CountdownText(v, t);
        // Once the QR is scanned (pending_confirmation) the code is hidden. A same-size empty box
        // keeps the layout from jumping.
        var img = v.Qr is { } q && v.QrState != "pending_confirmation"
            ? QrCode(q.Url, 240)
            : new Border { Width = 240, Height = 240 };
        img.HorizontalAlignment = HorizontalAlignment.Center;

        // The one countdown leaves the body built before, or the rebuilt body can't take it.
        if (countdown.Parent is ContentControl before) before.Content = null;
        // The New QR button reissues for the app currently selected and, like the other action
        // buttons, is disabled while the view is Busy.
        add(Ux.Group("pos-station-qr", Ux.Column(6,
            img,
            Ux.Group("pos-station-qr-left", countdown),
            Ux.Caption(t.ScanHint),
            Ux.Button(t.NewQr, "pos-station-qr-new", () => hub.NewQrAsync(app),
                enabled: !v.Busy)), t.QrFor));

        if (v.Pending.Count > 0)
        {
            var pending = new StackPanel();
            foreach (var p in v.Pending)
            {
                // A blank or whitespace name falls back to the unnamed-phone text for display;
                // Confirm still passes the raw p.Name.
                var name = string.IsNullOrWhiteSpace(p.Name) ? t.UnnamedPhone : p.Name;
                // A missing confirmation code renders as "—".
                var code = Ux.Text(t.CodeOf(p.ConfirmCode ?? "—"), "Garvora.Text.Title", bold: true);
                var decline = Ux.Button(t.Decline, "pos-station-pending-decline-" + p.PairId,
                    () => hub.DeclineAsync(p.PairId), enabled: !v.Busy);
                decline.Margin = new Thickness(8, 0, 0, 0);
                pending.Children.Add(Ux.Group("pos-station-pending-" + p.PairId, Ux.Column(6,
                    Ux.Text(name + " · " + (p.App == "pos" ? t.AppPos : t.AppWaiter), "Garvora.Text.Body", bold: true),
                    Ux.Group("pos-station-pending-code-" + p.PairId, code),
                    Ux.Row(
                        Ux.Button(t.Confirm, "pos-station-pending-confirm-" + p.PairId,
                            () => hub.ConfirmAsync(p.PairId, p.ConfirmCode, p.Name),
                            ButtonKind.Primary, enabled: !v.Busy),
                        decline)), name));
            }
            add(Ux.Group("pos-station-pending", Ux.Column(6,
                Ux.Section(t.PendingTitle), Ux.Caption(t.CodeHint), pending), t.PendingTitle));
        }

        var devs = new StackPanel();
        // An empty device list shows a caption, and the loop below adds nothing.
        if (v.Devices.Count == 0)
            devs.Children.Add(Ux.Caption(t.NoDevices));
        foreach (var d in v.Devices)
        {
            // The station's own device is labelled as this POS whatever its stored name. Other
            // unnamed devices show the POS label or the unnamed-phone text, depending on their
            // app.
            var isSelf = d.DeviceId == v.OwnDeviceId;
            var name = isSelf ? t.ThisPos
                : string.IsNullOrWhiteSpace(d.Name) ? (d.App == "pos" ? t.AppPos : t.UnnamedPhone) : d.Name;
            // nameOf may be null (default argument); the raw actor id is used then.
            var who = d.SignedIn ? t.SignedInAs(nameOf?.Invoke(d.ActorId) ?? d.ActorId) : t.NobodySignedIn;
            // A trusted device with cloud confirmation or TrustUntil 0 gets no suffix. Any other
            // trusted device gets " · " plus its local HH:mm expiry, and an untrusted one gets the
            // not-trusted text.
            var trust = d.Trusted
                ? (d.CloudConfirmed || d.TrustUntil == 0 ? "" : " · " + t.Until(Clock(d.TrustUntil)))
                : " · " + t.NotTrusted;
            var row = Ux.Column(2,
                Ux.Text(name, "Garvora.Text.Body", bold: true),
                Ux.Caption(who + trust));
            // Revoking goes through a confirmation dialog first; see RevokeAsync.
            var revoke = Ux.Button(t.Revoke, "pos-station-device-revoke-" + d.DeviceId,
                () => RevokeAsync(anchor, hub, d, name, t),
                ButtonKind.Danger, enabled: !v.Busy);
            devs.Children.Add(Ux.Group("pos-station-device-" + d.DeviceId,
                Ux.Split(row, revoke), name));
        }
        add(Ux.Group("pos-station-devices", Ux.Column(6,
            Ux.Section(t.DevicesTitle), devs), t.DevicesTitle));

        // Self-pairing appears only when the companion reports CanPair. Once it has an Identity, a
        // caption replaces the button. The name falls back from register name to computer name to
        // "POS".
        if (hub.Companion is { CanPair: true } comp)
            add(comp.Identity is not null
                ? Ux.Group("pos-station-pair-self-done", Ux.Caption(t.PairedSelf))
                : Ux.Button(t.PairSelf, "pos-station-pair-self",
                    () => hub.PairSelfAsync(registerName ?? PosSession.ComputerName ?? "POS"),
                    ButtonKind.Tonal, enabled: !v.Busy));

        return col;
    }

    private static async Task RevokeAsync(Control anchor, PosStationHub hub,
        StationDevice d, string name, PosStationTexts t)
    {
        // Declining the confirmation returns without calling the hub.
        if (!await GarvoraDialogs.ConfirmIrreversibleAsync(anchor,
            t.Revoke, t.RevokeQuestion(name), t.Revoke, "pos-station-revoke-ask"))
            return;
        await hub.RevokeAsync(d.DeviceId, "cashier");
    }

    private static string Clock(long unix)
    {
        // Converts to the machine's local zone and formats with invariant culture as 24-hour time.
        // For example, unix 3600 at UTC+2 gives "03:00".
        var dt = DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime();
        return dt.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static Control QrCode(string text, double size)
    {
        var image = new QrCodeView { Payload = text, Width = size, Height = size };
        // The QR code gets its own white tile.
        var tile = new Border { Background = Brushes.White, Padding = new Thickness(8), CornerRadius = new CornerRadius(8), Child = image };
        return Ux.Group("pos-station-qr-img", tile, "QR");
    }
}

/// <summary>A thin strip showing what's waiting, one tap to look.</summary>
public static class CompanionsBar
{
    /// <param name="open">Opens the Companions sheet.</param>
    /// <param name="handoff">Opens phone handoff; no button when null.</param>
    public static Control? Build(StationHubView v, PosStationTexts t, Action open, Action? handoff = null)
    {
        // Null tells the caller to show no bar in any mode other than On.
        if (v.Mode != StationMode.On) return null;

        var row = new DockPanel { Margin = new Thickness(12, 6, 12, 2) };
        // Pending pairings take over the bar: only the Check button and a warning banner, with no
        // open or handoff buttons.
        if (v.Pending.Count > 0)
        {
            var check = Ux.Button(t.Check, "pos-station-bar-check", open, ButtonKind.Primary);
            check.Margin = new Thickness(12, 0, 0, 0);
            // Right-docked children are added first so the last child, the banner or caption,
            // fills the remaining width.
            DockPanel.SetDock(check, Avalonia.Controls.Dock.Right);
            row.Children.Add(check);
            row.Children.Add(Ux.Banner(t.BarPending, Garvora.Pos.App.Ui.BannerTone.Warning, "pos-station-bar-pending"));
            return Ux.Group("pos-station-bar", row, t.BarPending);
        }
        var open_ = Ux.Button("📱 " + t.Open, "pos-station-bar-open", open, ButtonKind.Quiet);
        DockPanel.SetDock(open_, Avalonia.Controls.Dock.Right);
        row.Children.Add(open_);
        if (handoff is not null)
        {
            // The handoff label uses the app-wide current language rather than a session locale.
            var pos = PhoneHandoffTexts.ForLocale(GarvoraLanguage.Current);
            var ho = Ux.Button("📱 " + pos.HandoffTitle, "pos-phone-handoff-open",
                handoff, ButtonKind.Tonal);
            ho.Margin = new Thickness(0, 0, 8, 0);
            DockPanel.SetDock(ho, Avalonia.Controls.Dock.Right);
            row.Children.Add(ho);
        }
        // The connected count is v.Trusted.Count, used for both the caption and the group's label.
        var line = Ux.Caption(t.Connected(v.Trusted.Count));
        line.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(line);
        return Ux.Group("pos-station-bar", row, t.Connected(v.Trusted.Count));
    }
}
