/*
 * Builds the workstation lock sheet as a view of PosWorkstationGuard state. While the sheet is in
 * the visual tree, each Guard.Changed event queues Render, which clears the column and rebuilds
 * every row from the guard's current values. The toggles call SetEnabledAsync and
 * SetAutostartAsync, which ask PosWorkstationApproval before touching the guard. Enabling the lock
 * also switches autostart on, passing approved: true so the operator is not asked twice. The
 * sheet's only own state is _autostartRefused, set from the result of guard.SetAutostart.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Core.ScreenLock;
using Garvora.Pos.App.Platform;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Kiosk.App.Platform;
using Garvora.UI.Controls;
using static Garvora.Pos.App.Strings.PosAppStrings;
using static Garvora.UI.Strings.UiStrings;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// Radna stanica → Zaključavanje — sheet sa segmentiranom Uključeno / Isključeno potvrdom. Promena traži
/// odobrenje, ishod beleži <see cref="PosWorkstationGuard"/>, a sheet samo odslikava njegovo stanje.
/// </summary>
public sealed class PosWorkstationLockSheet : UserControl, IPosSheet
{
    private readonly PosShell _shell;
    private readonly StackPanel _col = new();
    /// <summary>
    /// Set when guard.SetAutostart returns false and cleared on the next successful call; Render
    /// reads it to show the refusal caption.
    /// </summary>
    private bool _autostartRefused;

    /// <summary>
    /// Private, so sheets are created through Open, which places them on the right at width 560.
    /// </summary>
    private PosWorkstationLockSheet(PosShell shell)
    {
        _shell = shell;
        Content = PosSheet.Frame(WinWorkstationLockTitle, _col, () => shell.Close(this),
            "pos-workstation-lock-sheet", null, null, null, true, true);
        AutomationProperties.SetName(this, WinWorkstationLockTitle);
        // Handlers are added on attach and removed on detach, so only a sheet in the tree reacts;
        // the first Render fills the column.
        AttachedToVisualTree += (_, _) => { Guard.Changed += OnChanged; Render(); };
        DetachedFromVisualTree += (_, _) => Guard.Changed -= OnChanged;
    }

    private PosWorkstationGuard Guard => _shell.Window.Workstation;

    public static void Open(PosShell shell) => shell.Open(new PosWorkstationLockSheet(shell),
        "pos-workstation-lock", SheetPlacement.Right, 560);

    /// <summary>
    /// Menu row label naming the current desired state.
    /// </summary>
    public static string MenuLabel(PosWorkstationGuard guard) =>
        WinWorkstationLockMenu(guard.State.Input.Enabled ? WinWorkstationOn : WinWorkstationOff);

    private void OnChanged() => Dispatcher.UIThread.Post(Render);

    /// <summary>
    /// Wraps the caption text and adds an 8-unit bottom gap; the test id is set only when one is
    /// given.
    /// </summary>
    private static TextBlock Wrap(TextBlock t, string? testId = null)
    {
        t.TextWrapping = TextWrapping.Wrap;
        t.Margin = new Avalonia.Thickness(0, 0, 0, 8);
        return testId is null ? t : t.TestId(testId);
    }

    /// <summary>
    /// Sve stavke su pogled na isto guard stanje.
    /// </summary>
    private void Render()
    {
        PosWorkstationGuard guard = Guard;
        PosWorkstationState st = guard.State;
        bool on = st.Input.Enabled;
        // The cast truncates minutes to a whole number, so a limit of 15.5 minutes shows as "15".
        string limit = ((int)PosWorkstationLock.MaintenanceLimit.TotalMinutes).ToString();

        _col.Children.Clear();
        // Maintenance wins over the on/off text, even though the lock is still enabled then.
        string state = st.Level == PosWorkstationLevel.Maintenance
            ? WinWorkstationStateMaintenance(limit)
            : on ? WinWorkstationStateLocked : WinWorkstationStateOff;
        _col.Children.Add(Ux.Banner(state, on ? BannerTone.Success : BannerTone.Muted,
            "pos-workstation-lock-state"));
        _col.Children.Add(new Border { Height = 8 });
        // Each segment's selected flag comes from guard state at render time; the click lambdas
        // discard the returned task.
        _col.Children.Add(Ux.Segmented(Ux.Id("pos-workstation-lock-toggle"), WinWorkstationLockTitle,
            (WinWorkstationOn, on, () => _ = SetEnabledAsync(true)),
            (WinWorkstationOff, !on, () => _ = SetEnabledAsync(false))));
        _col.Children.Add(new Border { Height = 8 });
        _col.Children.Add(Wrap(Ux.Caption(WinWorkstationLockHint), "pos-workstation-lock-hint"));
        _col.Children.Add(Wrap(Ux.Caption(WinWorkstationAdminHint)));
        // The Linux limit warning shows for every display other than OsSession and X11Session;
        // under X11Session it shows only while the lock is on and the screen hook is uninstalled.
        if (guard.Display != KioskDisplayKind.OsSession
            && (guard.Display != KioskDisplayKind.X11Session || (on && guard.Hook == ScreenHookState.Uninstalled)))
            _col.Children.Add(Ux.Banner(WinWorkstationLinuxLimit, BannerTone.Warning, "pos-workstation-linux-limit"));
        if (SecondMonitorUncovered())
            _col.Children.Add(Wrap(Ux.Caption(WinWorkstationSecondMonitor),
                "pos-workstation-second-monitor"));
        if (on)
        {
            _col.Children.Add(Wrap(Ux.Caption(
                WinWorkstationMaintenanceHint("Ctrl+Shift+F12"))));
            // Offered only while the lock is on: in Maintenance it relocks through the state,
            // otherwise it asks the window to start maintenance.
            Button m = st.Level == PosWorkstationLevel.Maintenance
                ? Ux.Button(WinWorkstationRelock, Ux.Id("pos-workstation-relock"), () => st.Relock(),
                    ButtonKind.Primary, fill: true)
                : Ux.Button(WinWorkstationMaintenance, Ux.Id("pos-workstation-maintenance"),
                    () => _shell.Window.RequestMaintenanceAsync(), fill: true);
            m.HorizontalAlignment = HorizontalAlignment.Left;
            m.Margin = new Avalonia.Thickness(0, 0, 0, 12);
            _col.Children.Add(m);
        }

        _col.Children.Add(Ux.Section(WinWorkstationAutostart));
        bool auto = guard.Autostart;
        _col.Children.Add(Ux.Segmented(Ux.Id("pos-workstation-autostart"), WinWorkstationAutostart,
            (Yes, auto, () => _ = SetAutostartAsync(true)),
            (No, !auto, () => _ = SetAutostartAsync(false))));
        if (_autostartRefused)
            _col.Children.Add(Wrap(Ux.Caption(WinWorkstationAutostartUnknown),
                "pos-workstation-autostart-state"));
    }

    /// <summary>True when more than one monitor is present while the customer screen is off; any failure
    /// (no window yet) shows no warning.</summary>
    private bool SecondMonitorUncovered()
    {
        // Any exception while reading monitors or prefs returns false, so no warning is shown.
        try
        {
            PosCustomerScreen? screen = _shell.Window.CustomerScreen;
            // Requires a customer screen object, more than one monitor in the first item of
            // Monitors(), and the customer screen turned off in prefs.
            return screen is not null && screen.Monitors().Item1.Count > 1 && !_shell.Session.Prefs.CustomerScreenEnabled;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Uključuje ili isključuje bravu posle odobrenja; uključenje traži i autostart.</summary>
    private async Task SetEnabledAsync(bool on)
    {
        PosWorkstationGuard guard = Guard;
        // Choosing the current state does nothing and asks for no approval.
        if (guard.State.Input.Enabled == on) return;
        // A refused approval returns before the guard changes.
        if (!await PosWorkstationApproval.AskAsync(_shell.Models.Operator,
            on ? PosWorkstationAction.Enable : PosWorkstationAction.Disable,
            guard.State.Input.Enabled, _shell.Window.Log)) return;
        guard.SetEnabled(on);
        // Enabling without autostart also turns autostart on, skipping a second approval prompt.
        if (on && !guard.Autostart) await SetAutostartAsync(true, approved: true);
    }

    /// <summary>Changes autostart, asking for approval unless already approved; a refusal by the platform
    /// is shown under the toggle.</summary>
    private async Task SetAutostartAsync(bool on, bool approved = false)
    {
        PosWorkstationGuard guard = Guard;
        // No approval prompt when autostart already has the requested value.
        if (guard.Autostart == on) return;
        if (!approved && !await PosWorkstationApproval.AskAsync(_shell.Models.Operator,
            on ? PosWorkstationAction.AutostartOn : PosWorkstationAction.AutostartOff,
            guard.State.Input.Enabled, _shell.Window.Log)) return;

        // Render is called directly so the refusal caption appears or disappears right after the
        // attempt.
        _autostartRefused = !guard.SetAutostart(on);
        Render();
    }
}
