/*
 * Builds the device menu sheet: the header with language and sign-out, the body column that Render
 * fills, and the setters behind each device setting. The constructor only prepares the header and
 * the support block. The first render happens on Loaded, which also subscribes to shift, operator,
 * station-set, customer-screen and update changes. Unloaded removes the same handlers. Every
 * handler posts Render to the UI thread, and every setter writes the pref, theme or session value
 * and then re-renders, so the lit chips always reflect stored state. Sign-out asks its questions
 * in order and closes the sheet only after all of them pass.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Core.Models;
using Garvora.Pos.App.Platform;
using Garvora.Pos.App.Remote;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Data;
using Garvora.Pos.Display;
using Garvora.Pos.Icons;
using Garvora.Pos.Money;
using Garvora.Pos.Taking;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using Garvora.UI.Strings;
using Garvora.UI.Theme;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// The device's menu sheet: the day's operations, sign-out and the per-device settings —
/// appearance, the screen, per-device preferences. One sheet for every client kind.
/// </summary>
public sealed partial class DeviceMenuView : UserControl, IPosSheet
{
    /// <summary>
    /// The shell supplies the session, models, window services and sheet closing.
    /// </summary>
    private readonly PosShell _shell;
    /// <summary>
    /// The body column, cleared and refilled on every render.
    /// </summary>
    private readonly StackPanel _col = new();
    /// <summary>
    /// The expander states live on the instance, so a re-render keeps a section open.
    /// </summary>
    private bool _moreOpen;
    private bool _settingsOpen;
    /// <summary>
    /// The AutomationId to focus once the panel has re-rendered. Re-render rebuilds every
    /// control, so without this the focus would be lost each time a section is toggled.
    /// </summary>
    private string? _focusAfterRender;
    /// <summary>
    /// Created once in the constructor when the window has a remote link. It is started on Loaded
    /// and stopped on Unloaded.
    /// </summary>
    private readonly PosSupportBlock? _support;
    /// <summary>
    /// Built on the first settings render and reused afterward.
    /// </summary>
    private Control? _bridgeBlock;
    /// <summary>
    /// The typed diagonal not yet saved. Null means nothing was typed since the last save or drop.
    /// </summary>
    private string? _diagDraft;
    /// <summary>
    /// An AutomationId to scroll to on the next render. It is cleared when used.
    /// </summary>
    private string? _scrollToAfterRender;
    /// <summary>
    /// Set when the settings section opens, so that render focuses its first control.
    /// </summary>
    private bool _focusSettingsFirst;
    /// <summary>
    /// Maps jump-chip keys to the blocks they scroll to. It is refilled on each settings render.
    /// </summary>
    private readonly Dictionary<string, Control> _jumpTargets = new();
    /// <summary>
    /// The header cell that holds the device settings toggle. Render replaces its child on each
    /// pass.
    /// </summary>
    private readonly Border _settingsSlot = new();

    public DeviceMenuView(PosShell shell)
    {
        _shell = shell;
        // The header language button goes through Leave, so an unsaved diagonal is asked about
        // before the language sheet opens.
        var appearance = PosActionIcon.With(Ux.Button(GarvoraLanguage.CurrentInfo.Name, Ux.Id("app-language"),
            () => Leave(() => PosLanguageSheet.Open(_shell))), PosIconName.Globe);
        appearance.HorizontalAlignment = HorizontalAlignment.Left;
        appearance.Margin = new(0, 4, 0, 0);
        ToolTip.SetTip(appearance, UiStrings.LanguageTitle);
        AutomationProperties.SetName(appearance, UiStrings.LanguageTitle + ": " + GarvoraLanguage.CurrentInfo.Name);

        // Sign-out lives up by the title, beside the quiet language button.
        var signOut = Ux.Button(PosAppStrings.AppSignOut, Ux.Id("pos-menu-sign-out"), SignOutAsked, ButtonKind.Danger);
        Ux.Res(signOut, MinHeightProperty, "Pos.Size.Target");
        signOut.Margin = new(8, 0, 0, 0);
        signOut.VerticalAlignment = VerticalAlignment.Center;
        // The settings toggle fills the row; sign-out keeps its own column on the right.
        var head = new Grid { ColumnDefinitions = new("*,Auto") };
        Grid.SetColumn(signOut, 1);
        head.Children.Add(_settingsSlot);
        head.Children.Add(signOut);
        // The close button uses Dismiss, so closing the sheet also passes the unsaved-diagonal
        // guard.
        Content = PosSheet.Frame(PosAppStrings.AppAppTitle, _col, onClose: Dismiss, headerLeft: appearance, headerRight: head);

        _support = shell.Window.Remote is { } remote ? new PosSupportBlock(remote.Support) : null;
        // Handlers are attached before the first render, so changes that arrive during or after it
        // trigger a new render.
        Loaded += (_, _) =>
        {
            _support?.Start();
            shell.Models.Shift.State.Changed += OnChanged;
            shell.Session.Operator.Changed += OnChanged;
            shell.Models.StationSet.State.Changed += OnChanged;
            if (shell.Window.CustomerScreen is { } screen) screen.Changed += OnCustomerScreen;
            // A live update's stage can change while the sheet is open and nothing else
            // re-renders it — the menu item has to catch up on its own.
            shell.Window.Updates.Changed += OnUpdates;
            Render();
            // The station set is warmed after the render. The Changed handler subscribed above
            // re-renders if its state changes.
            shell.Models.StationSet.WarmAsync();
        };
        // Each handler attached on Loaded is removed here, so an unloaded sheet stops
        // re-rendering.
        Unloaded += (_, _) =>
        {
            _support?.Stop();
            shell.Models.Shift.State.Changed -= OnChanged;
            shell.Session.Operator.Changed -= OnChanged;
            shell.Models.StationSet.State.Changed -= OnChanged;
            if (shell.Window.CustomerScreen is { } screen) screen.Changed -= OnCustomerScreen;
            shell.Window.Updates.Changed -= OnUpdates;
            shell.Window.ReconcileUpdates();
        };
    }

    /// <summary>
    /// Update events are posted to the UI thread, so they can arrive from any thread.
    /// </summary>
    private void OnUpdates() => Dispatcher.UIThread.Post(Render);

    /// <summary>
    /// The payload is ignored; any change to the watched values triggers a full re-render on the UI
    /// thread.
    /// </summary>
    private void OnChanged<T>(T _) => Dispatcher.UIThread.Post(Render);

    private void Close() => _shell.Close(this);

    /// <summary>Keeps the "customer screen: …" note in step with whether a monitor is found.</summary>
    private void OnCustomerScreen() => Dispatcher.UIThread.Post(Render);

    /// <summary>
    /// The section is skipped entirely when the window has no customer screen.
    /// </summary>
    private void CustomerScreenSection(PosPrefs prefs)
    {
        if (_shell.Window.CustomerScreen is not { } screen) return;
        _col.Children.Add(Ux.Section(PosAppStrings.WinCustomerScreenTitle));
        var on = prefs.CustomerScreenEnabled;
        _col.Children.Add(Segmented(Ux.Id("pos-customer-screen-toggle"), PosAppStrings.WinCustomerScreenTitle,
        [
            (PosAppStrings.WinCustomerScreenOn, on, () => SetCustomerScreen(screen, () => prefs.CustomerScreenEnabled = true)),
            (PosAppStrings.WinCustomerScreenOff, !on, () => SetCustomerScreen(screen, () => prefs.CustomerScreenEnabled = false)),
        ]));
        // Monitors are numbered against the full list. The picker appears only when the screen is
        // on and more than one usable monitor exists.
        var (all, usable) = screen.Monitors();
        var (current, state) = screen.Status;
        if (on && usable.Count > 1) _col.Children.Add(Segmented(Ux.Id("pos-customer-screen-monitor"), PosAppStrings.WinCustomerScreenTitle,
            usable.Select(m => (PosAppStrings.WinCustomerScreenMonitor(CustomerScreen.Number(all, m).ToString()), current?.Id == m.Id,
                (Action)(() => SetCustomerScreen(screen, () => prefs.CustomerScreenMonitor = m.Id)))).ToArray()));
        // Active without a current monitor falls through to the no-monitor note.
        var note = state switch
        {
            CustomerScreenState.Active when current != null
                => PosAppStrings.WinCustomerScreenShown(CustomerScreen.Number(all, current).ToString()),
            CustomerScreenState.Standalone => PosAppStrings.WinCustomerScreenStandalone,
            CustomerScreenState.Off => PosAppStrings.WinCustomerScreenOffHint,
            CustomerScreenState.Mirrored => PosAppStrings.WinCustomerScreenMirrored,
            _ => PosAppStrings.WinCustomerScreenNoMonitor,
        };
        var noteLabel = Ux.Caption(note);
        noteLabel.TextWrapping = TextWrapping.Wrap;
        _col.Children.Add(noteLabel.TestId("pos-customer-screen-state"));

        if (screen.TouchHome is { } home)
        {
            var touch = Ux.Caption(PosAppStrings.WinCustomerScreenTouchHome(CustomerScreen.Number(all, home).ToString()));
            touch.TextWrapping = TextWrapping.Wrap;
            _col.Children.Add(touch.TestId("pos-customer-screen-touch"));
        }
        var row = new WrapPanel { Margin = new(0, 6, 0, 8) };
        // Extend is offered only while mirrored. A failed extend shows a flash message instead.
        if (state == CustomerScreenState.Mirrored) row.Children.Add(Act(Ux.Button(PosAppStrings.WinCustomerScreenExtend, "pos-customer-screen-extend",
            () => screen.Extend(ok => { if (!ok) _shell.Session.ShowFlash(PosAppStrings.WinCustomerScreenExtendLinux); }), ButtonKind.Primary)));
        // Swap re-renders, so the lit monitor chip follows the new assignment.
        if (state == CustomerScreenState.Active)
        {
            row.Children.Add(Act(Ux.Button(PosAppStrings.WinCustomerScreenSwap, "pos-customer-screen-swap",
                () => { screen.SwapMonitors(); Render(); })));
            row.Children.Add(Act(Ux.Button(PosAppStrings.WinCustomerScreenTest, "pos-customer-screen-test",
                () => screen.ShowTestReceipt(TestLines()))));
        }
        // Identify appears whenever more than one monitor exists, usable or not.
        if (all.Count > 1) row.Children.Add(Act(Ux.Button(PosAppStrings.WinCustomerScreenIdentify,
            "pos-customer-screen-identify", screen.Identify)));
        // An empty action row is not added, which avoids a blank margin.
        if (row.Children.Count > 0) _col.Children.Add(row);
    }

    /// <summary>
    /// Gives the action buttons a shared right and bottom gap so they wrap evenly.
    /// </summary>
    private static Button Act(Button b) { b.Margin = new(0, 0, 8, 8); return b; }

    /// <summary>
    /// The currency comes from the same location resolution as the printer block. The item, total
    /// and discount texts are templates with placeholders, handed to CustomerScreen.TestReceipt.
    /// </summary>
    private IReadOnlyList<string> TestLines()
    {
        var session = _shell.Session;
        var locationId = session.CurrentLocation?.Id ?? session.Prefs.ShiftLocationId;
        return CustomerScreen.TestReceipt(PosAppStrings.WinCustomerScreenTestItem("{n}"), session.CurrencyOf(locationId), new(
            PosAppStrings.PosTotal, PosAppStrings.PosFiscalServiceLine, PosAppStrings.PosTip,
            "Discount · {label} −{percent}%"));
    }

    /// <summary>
    /// The pref changes first, then the screen refreshes so it sees the new value, and then the
    /// menu re-renders.
    /// </summary>
    private void SetCustomerScreen(PosCustomerScreen screen, Action change)
    {
        change();
        screen.Refresh();
        Render();
    }

    /// <summary>
    /// The stored value and the theme's touch flag change together. The re-render then resizes
    /// every chip, because TouchChip reads that flag.
    /// </summary>
    private void SetTouch(PosSession s, bool? value)
    {
        s.SetTouchScreen(value);
        _shell.Window.AppTheme.Touch = PosDeviceClass.TouchInput(value);
        Render();
    }

    /// <summary>
    /// Each keystroke saves the name and shows the tick without a re-render, so typing keeps focus.
    /// The hint shows the computer name, or a dash when there is none.
    /// </summary>
    private static Control RegisterName(PosSession s)
    {
        var box = Ux.Input(Ux.Id("pos-register-name"), PosAppStrings.PosRegisterNameLabel, s.Prefs.RegisterName ?? "", false, false, 60);
        box.PlaceholderText = PosAppStrings.PosRegisterNamePlaceholder;
        var saved = Ux.Caption("✓ " + PosAppStrings.PosRegisterNameSaved);
        saved.IsVisible = false;
        AutomationProperties.SetAutomationId(saved, "pos-register-name-saved");
        box.TextChanged += (_, _) => { s.SetRegisterName(box.Text); saved.IsVisible = true; };
        return Ux.Column(4, box, saved, Ux.Caption(PosAppStrings.PosRegisterNameHint(PosSession.ComputerName ?? "—")));
    }

    /// <summary>
    /// Hotkeys, feedback sound and auto-lock, each following the site or set on this device,
    /// plus a note on whether the site moves on to the next order after payment.
    /// </summary>
    private void WorkSection(PosPrefs prefs)
    {
        // Each work setting is a site-or-device choice. Site holds the site's own values for the
        // notes below.
        var work = prefs.WorkChoice;
        var s = PosWorkPrefsStrings.For(GarvoraLanguage.Current);
        _col.Children.Add(Ux.Section(s.Hotkeys));
        _col.Children.Add(SiteChoice(s.Hotkeys, "pos-hotkeys-toggle", "pos-hotkeys-toggle-site",
            "pos-hotkeys-toggle-source", work.KeyboardShortcuts,
            [(true, s.On, "pos-hotkeys-toggle-on"), (false, s.Off, "pos-hotkeys-toggle-off")],
            v => SetView(() => prefs.KeyboardShortcutsChoice = v)));
        _col.Children.Add(Ux.Section(s.Sound));
        _col.Children.Add(SiteChoice(s.Sound, "pos-feedback-sound", "pos-feedback-sound-site",
            "pos-feedback-sound-source", work.Sound,
            [(PosFeedbackSound.OnScans, s.SoundScans, "pos-feedback-sound-scans"),
             (PosFeedbackSound.OnErrors, s.SoundErrors, "pos-feedback-sound-errors"),
             (PosFeedbackSound.Off, s.Off, "pos-feedback-sound-off")],
            v => SetView(() => prefs.FeedbackSoundChoice = v)));
        // The no-vibration note appears only when the site reports haptics as unsupported.
        if (work.Site.HapticsUnsupported)
            _col.Children.Add(Ux.Caption(s.NoVibration).TestId("pos-feedback-haptics-unsupported"));

        _col.Children.Add(Ux.Section(s.AutoLock));
        // The site's and current minute counts are merged into the standard choices, de-duplicated
        // and sorted. For example, if the choices were 5, 10 and 30 and the site used 7, the chips
        // would be 5, 7, 10 and 30.
        var lockChoices = PosIdleLock.Choices.Union([work.AutoLockMinutes.Site, work.AutoLockMinutes.Value]).Order().ToList();
        _col.Children.Add(SiteChoice(s.AutoLock, "pos-auto-lock", "pos-auto-lock-site",
            "pos-auto-lock-source", work.AutoLockMinutes,
            lockChoices.Select(m => (m, s.MinutesOf(m), $"pos-auto-lock-{m}")).ToList(),
            v => SetView(() => prefs.AutoLockChoice = v)));

        // The site's own rule, read off the switch.
        _col.Children.Add(Ux.Caption(work.Site.AutoNextAfterPay ? s.AutoNextOn : s.AutoNextOff)
            .TestId("pos-auto-next-source"));
    }

    /// <summary>The display look: scale and ticket side, each set on this device or following the site.</summary>
    private void LookSection(PosPrefs prefs)
    {
        // Picking a scale also sets the theme's large mode from the resolved value. Choosing
        // "site" therefore applies the site's scale at once.
        var lk = PosLookChoiceStrings.For(GarvoraLanguage.Current);
        _col.Children.Add(Ux.Section(lk.Scale));
        _col.Children.Add(SiteChoice(lk.Scale, "pos-ui-scale-toggle", "pos-ui-scale-toggle-site",
            "pos-ui-scale-toggle-source", prefs.UiScaleChoiceResolved,
            [(PosUiScale.Md, lk.ScaleNormal, "pos-ui-scale-toggle-md"), (PosUiScale.Lg, lk.ScaleLarger, "pos-ui-scale-toggle-lg")],
            v => SetView(() => { prefs.UiScaleChoice = v; _shell.Window.AppTheme.SetLarge(prefs.UiScaleChoiceResolved.Value == PosUiScale.Lg); })));
        _col.Children.Add(Ux.Section(lk.Side));
        _col.Children.Add(SiteChoice(lk.Side, "pos-ticket-side-toggle", "pos-ticket-side-toggle-site",
            "pos-ticket-side-toggle-source", prefs.TicketSideChoiceResolved,
            [(PosTicketSide.Right, lk.SideRight, "pos-ticket-side-toggle-right"), (PosTicketSide.Left, lk.SideLeft, "pos-ticket-side-toggle-left")],
            v => SetView(() => prefs.TicketSideChoice = v)));
    }

    /// <summary>Applies a view setting and rebuilds only what shows it — not the shell with its busy screen.</summary>
    private void SetView(Action apply)
    {
        // The setting is applied, then the shell refreshes views that depend on it, then live
        // settings hear of the override, and then the menu re-renders.
        apply();
        _shell.NotifyViewSettingsChanged();
        _shell.Session.SettingsLive.OverridesChanged();
        Render();
    }

    /// <summary>
    /// One choice that either follows the site or is set on this device: a "site" chip, one chip
    /// per option, and a caption saying where the current value comes from.
    /// </summary>
    private Control SiteChoice<T>(string label, string testId, string siteId, string sourceId,
        PosChoice<T> choice, IReadOnlyList<(T Value, string Label, string TestId)> options, Action<T?> pick) where T : struct
    {
        // The site chip is lit while the choice follows the site. An option chip is lit only when
        // the device has its own value and it equals that option.
        var ls = PosCatalogChoiceStrings.For(GarvoraLanguage.Current);
        var strip = new WrapPanel();
        strip.Children.Add(TouchChip(Ux.Chip(ls.Site, choice.FollowsSite, Ux.Id(siteId), () => pick(null))));
        foreach (var (value, text, id) in options)
            strip.Children.Add(TouchChip(Ux.Chip(text, !choice.FollowsSite && EqualityComparer<T>.Default.Equals(choice.Value, value), Ux.Id(id), () => pick(value))));
        // The source caption uses the options' labels for the value. A value with no matching
        // option falls back to its ToString text.
        return Ux.Column(2, Ux.Group(testId, strip, label), Ux.Caption(ls.Source(choice, v =>
        {
            foreach (var o in options) if (EqualityComparer<T>.Default.Equals(o.Value, v)) return o.Label;
            return v.ToString() ?? "";
        })).TestId(sourceId));
    }

    /// <summary>On a touch device a chip gets the full tap-target height.</summary>
    private ToggleButton TouchChip(ToggleButton chip)
    {
        // Used on chips, segmented children and theme chips alike, so every choice gets the touch
        // height when the theme is touch.
        if (_shell.Window.AppTheme.Touch) Ux.Res(chip, MinHeightProperty, "Pos.Size.Target");
        return chip;
    }

    /// <summary><see cref="Ux.Segmented"/> with its chips made thumb-sized too.</summary>
    private UserControl Segmented(string testId, string name, IReadOnlyList<(string Text, bool On, Action? Tap)> options)
    {
        // Resizing applies only when the segmented control's content is a Panel; otherwise the
        // chips keep their default height.
        var group = Ux.Segmented(testId, name, options);
        if (group.Content is Panel strip)
            foreach (var child in strip.Children.OfType<ToggleButton>()) TouchChip(child);
        return group;
    }

    private Control ThemeSection()
    {
        // The device theme and the site theme are read once per render, so the chips reflect the
        // last SetTheme.
        var theme = _shell.Window.AppTheme;
        var t = PosThemeStrings.For(GarvoraLanguage.Current);
        var device = theme.Device;
        var site = theme.SiteTheme;

        // Rebuilt on every re-render, so the "site's theme" label is read again each time.
        var section = new StackPanel();
        section.Children.Add(Ux.Section(t.Title));
        // Switching to Site keeps the stored own theme id. Switching to Own starts from that id,
        // or from the site's theme when there is none, so the look does not change on the switch.
        section.Children.Add(Segmented(Ux.Id("pos-theme-mode-toggle"), t.Title,
        [
            (t.Site, device.Mode == PosThemeMode.Site, () => SetTheme(device with { Mode = PosThemeMode.Site })),
            (t.Own, device.Mode == PosThemeMode.Own, () => SetTheme(new(PosThemeMode.Own, device.OwnId ?? site.Id))),
        ]));
        var own = device.Mode == PosThemeMode.Own;
        // The site's theme name is shown only while following the site.
        if (!own) section.Children.Add(Ux.Caption(t.Now(t.Name(site.Id, site.NameEn))).TestId("pos-theme-site-now"));

        // Every theme as its own chip, so you know which theme you get before you pick.
        var current = device.OwnId ?? site.Id;
        var options = new WrapPanel();
        foreach (var option in GarvoraPosThemes.All)
        {
            var id = option.Id;
            var name = t.Name(option.Id, option.NameEn);
            options.Children.Add(TouchChip(Ux.Chip(ThemeOption(option, name), name, own && option.Id == current, Ux.Id("pos-theme-option-" + option.Id),
                () => SetTheme(new(PosThemeMode.Own, id)))));
        }
        section.Children.Add(Ux.Group("pos-theme-options", options, t.Title));
        section.Children.Add(Ux.Caption(t.OwnHint));
        return section;
    }

    /// <summary>A theme as the admin knows it: a swatch of its app background and accent beside its name.</summary>
    private static Control ThemeOption(GarvoraPosTheme t, string name)
    {
        // Only the low 24 colour bits are kept, and 1 is passed as the second argument. For
        // example, 0x80336699 becomes 0x336699.
        static IBrush B(uint argb) => Ux.Rgb(argb & 0xFFFFFFu, 1);
        var dot = new Border { Width = 10, Height = 10, CornerRadius = new(5), Background = B(t.Accent) };
        // The corner radius follows the theme's small radius, capped at 6 so the 20-unit swatch
        // keeps its shape.
        var swatch = new Border
        {
            Width = 20, Height = 20, CornerRadius = new(Math.Min(t.RadiusSm, 6)),
            BorderThickness = new(1), Background = B(t.BgApp), BorderBrush = B(t.BorderStrong),
            Child = dot, Margin = new(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        return Ux.Row(swatch, new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center });
    }

    private void SetTheme(PosDeviceTheme device)
    {
        // The theme is applied to the whole app, then the menu re-renders so the lit chips match.
        _shell.Window.AppTheme.SetDevice(device);
        Render();
    }

    private Control Appearance()
    {
        // This row repeats the header's language action at the end of the settings. It goes
        // through Leave in the same way.
        var item = PosActionIcon.With(Ux.ListItem(GarvoraLanguage.CurrentInfo.Name, Ux.Id("pos-menu-language-row"),
            () => Leave(() => PosLanguageSheet.Open(_shell)), false), PosIconName.Globe);
        item.HorizontalAlignment = HorizontalAlignment.Stretch;
        item.HorizontalContentAlignment = HorizontalAlignment.Left;
        return Ux.Column(4, Ux.Section(UiStrings.LanguageTitle), item, Ux.Caption(UiStrings.LanguageHint));
    }

    /// <summary>The saved manual diagonal as text, or empty when none is saved.</summary>
    private string SavedDiagText => _shell.Session.ScreenManualDiag is { } d ? PosScreenDiag.Format(d.In) : "";

    /// <summary>
    /// The dialog text is built from unsent cart lines, an open shift and a waiting sync. When none
    /// of these apply, the dialog has no body. The cancel label depends on whether carts are
    /// unsent.
    /// </summary>
    internal Task<bool> ConfirmSignOutAsync()
    {
        var session = _shell.Session;
        var texts = PosDiscardAskTexts.For(session.Locale);
        var carts = PosDiscardAsk.UnsentLines(session.Controller.Taking.Value);
        var detail = PosDiscardAsk.SignOutMessage(texts, carts, _shell.Models.Shift.State.Value.HasOpenShift, session.SyncStatus.Value.Waiting);
        return GarvoraDialogs.ShowAsync(this,
            new GarvoraDialog
            {
                Title = texts.SignOutTitle,
                Content = detail.Length > 0 ? GarvoraDialogs.Message(detail) : null,
                PrimaryText = PosAppStrings.AppSignOut,
                SecondaryText = PosDiscardAsk.CancelLabel(texts, carts),
                IsDestructive = true,
                PrimaryTestId = Ux.Id("pos-menu-discard-confirm"),
                SecondaryTestId = Ux.Id("pos-menu-discard-cancel"),
            }.TestId(Ux.Id("pos-menu-discard-ask")));
    }

    /// <summary>
    /// Approval is asked with the current workstation lock state. Both the forget-me confirmation
    /// and sign-out start with this question.
    /// </summary>
    private Task<bool> WorkstationExitAllowedAsync() =>
        PosWorkstationApproval.AskAsync(_shell.Models.Operator, PosWorkstationAction.Exit,
            _shell.Window.Workstation.State.Locked, _shell.Window.Log);

    private async void SignOutAsked()
    {
        // All questions run before anything leaves the screen: an admin who asks
        // and then cancels comes back to the menu.
        if (!await WorkstationExitAllowedAsync()) return;
        if (!await ConfirmSignOutAsync()) return;
        if (!await LeaveAllowedAsync()) return;
        // The sheet closes before the window signs out.
        Close();
        _shell.Window.SignOutAsync();
    }
}
