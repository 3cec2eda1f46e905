using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

using Garvora.Auth;
using Garvora.Core.ScreenLock;
using Garvora.Core.Support;
using Garvora.Kiosk.App.Platform;
using Garvora.Pos.App.Session;
using Garvora.Platform.Linux.Autostart;

namespace Garvora.Pos.App.Platform;

/// <summary>
/// The locked workstation: a silent shell over the POS window instead of a kiosk shell.
/// The POS <i>is</i> the workstation — there is nothing around the checkout to uncover.
/// </summary>
/// <remarks>
/// Three levels through the same <see cref="ScreenLock"/> primitives as the kiosk:
/// the chrome pruned and the frame on top (<see cref="Apply"/>),
/// the keyboard grabbed with the filter handed to
/// <see cref="AvaloniaKioskKeys.Decide"/> (<see cref="OnKeyDown"/>),
/// and a re-assert on <c>Deactivated</c>.
/// </remarks>
public sealed class PosWorkstationGuard : IDisposable
{
    private static readonly TimeSpan RegrabInterval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan ReassertInterval = TimeSpan.FromSeconds(1);

    private readonly Window _window;
    private readonly PosPrefs _prefs;
    private readonly LinuxAutostart _autostart;
    private readonly ICoreLog _log;
    private readonly DispatcherTimer _tick;

    private readonly ScreenKeyFilter _filter = new();
    private readonly X11KeyboardGrab _grab = new();
    private ScreenWindowPlan _plan = ScreenWindowPlan.Open;
    private X11GrabResult? _grabResult;
    /// <summary>
    /// Half of long.MinValue lets the first Reassert pass at once: now minus this value stays a
    /// large positive number, while long.MinValue itself would overflow to a negative difference
    /// and hold every re-assert back.
    /// </summary>
    private long _reassertedAt = long.MinValue / 2;

    // What the window looked like before the lock touched it, so unlocking hands back
    // what was there. Captured once per lock — re-entering the lock must not
    // re-capture its own state.
    private (SystemDecorations Decorations, bool Resizable, WindowState State)? _before;

    // When State.Tick() was last asked; the tick asks it at most every 30 seconds.
    private long _maintenanceCheckAt;

    /// <summary>
    /// Null, so the first Publish always writes its line.
    /// </summary>
    private string? _lastLine;
    private bool _disposed;

    public PosWorkstationGuard(
        Window window, PosPrefs prefs, LinuxAutostart autostart, ICoreLog log,
        Func<string, string?>? env = null)
    {
        _window = window;
        _prefs = prefs;
        _autostart = autostart;
        _log = log;
        // With no env given, the process environment is read.
        Display = KioskDisplayServer.Detect(env ?? Environment.GetEnvironmentVariable);
        State = new PosWorkstationState(prefs.WorkstationLock);

        //The tick re-asserts a lost fullscreen, re-grabs the keyboard when it is not
        //the lock's, and asks State.Tick() whether maintenance ran too long.
        _tick = new DispatcherTimer { Interval = RegrabInterval };
        _tick.Tick += (_, _) => OnTick();

        //Tunnel with handledEventsToo: the lock sees every key before any control,
        //including keys already marked handled.
        window.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel, handledEventsToo: true);
        window.AddHandler(InputElement.KeyUpEvent, OnKeyUp, RoutingStrategies.Tunnel, handledEventsToo: true);
        window.Closing += OnClosing;
        window.Activated += OnActivated;
        window.Deactivated += OnDeactivated;
        window.PropertyChanged += OnWindowProperty;
        window.Opened += OnOpened;
        State.Changed += Apply;
        // Applied once before the window is shown. The grab then waits for OnOpened or the tick.
        Apply(State.Level);
    }

    /// <summary>What the workstation is showing. The screen draws from this alone.</summary>
    public PosWorkstationState State { get; }

    /// <summary>Which compositor owns the view.</summary>
    public KioskDisplayKind Display { get; }

    /// <summary>Which in-process key layer is actually running.</summary>
    public ScreenHookState Hook => KioskDisplayServer.Hook(Display, _grabResult);

    /// <summary>Which OS-level layer is present.</summary>
    public ScreenOsLockMode OsLock => KioskDisplayServer.OsLock(Display);

    /// <summary>Whether the workstation comes back after a reboot.</summary>
    public bool Autostart => OsLock != ScreenOsLockMode.Off || _autostart.IsEnabled;

    /// <summary>
    /// The keyboard chord asked for a way back in. The screen owns the dialog; this
    /// event is how a key gets to the screen at all — the keys are swallowed, so
    /// nothing else would ever see them.
    /// </summary>
    public event Action? MaintenanceRequested;

    /// <summary>Something the screen should redraw — the state changed or a grab outcome moved.</summary>
    public event Action? Changed;

    /// <summary>Whether the app may quit: not while the workstation is locked.</summary>
    public bool QuitAllowed() => !State.Locked;

    /// <summary>Toggled by the admin. The change applies at once.</summary>
    public void SetEnabled(bool on)
    {
        _prefs.WorkstationLock = on;
        State.SetEnabled(on);
        _log.Info("pos-lock", on ? "рабочее место заперто (включено)" : "замок рабочего места выключен");
        Publish();
    }

    /// <summary>Add/remove the autostart entry. False when the entry could not be changed.</summary>
    public bool SetAutostart(bool on)
    {
        try
        {
            if (on) _autostart.Enable();
            else _autostart.Disable();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warn("pos-lock", $"автозапуск не записан: {ex.GetType().Name}");
        }

        // Published even after a failed write, so the screen shows the entry as it really is.
        Publish();
        // Reports the entry's actual state, so a failed write still returns true when the entry
        // was already as asked.
        return _autostart.IsEnabled == on;
    }

    private void Apply(PosWorkstationLevel level)
    {
        // State changes and OnOpened can still arrive after Dispose, and they must not touch the
        // window then.
        if (_disposed)
        {
            return;
        }

        var next = PosWorkstationLock.Plan(level);
        var was = _plan;
        _plan = next;

        // Only on the step into fullscreen. A level that stays fullscreen does not touch the saved
        // state or the decorations.
        if (next.Fullscreen && !was.Fullscreen)
        {
            _before ??= (_window.SystemDecorations, _window.CanResize, _window.WindowState);
            _window.SystemDecorations = SystemDecorations.None;
            _window.CanResize = false;
            _window.WindowState = WindowState.FullScreen;
        }
        else if (!next.Fullscreen && was.Fullscreen && _before is { } before)
        {
            // Cleared so the next lock captures the window afresh.
            _before = null;
            _window.SystemDecorations = before.Decorations;
            _window.CanResize = before.Resizable;
            // A window that was minimized or fullscreen before the lock comes back maximized, so
            // unlocking neither hides the register nor leaves it fullscreen.
            _window.WindowState = before.State is WindowState.Minimized or WindowState.FullScreen
                ? WindowState.Maximized
                : before.State;
        }

        // Set on every Apply, not only on a fullscreen transition.
        _window.Topmost = next.Topmost;

        if (next.KeyHook)
        {
            //Start the key filter afresh, then take the keyboard.
            _filter.Reset();
            Regrab();
        }
        else
        {
            _grab.Release();
            // Cleared so Hook no longer reports a grab that was released.
            _grabResult = null;
        }

        //The tick re-asserts, re-grabs and times maintenance. An open register needs
        //none of that, so it does not pay for it.
        if (next.Fullscreen || next.KeyHook || level == PosWorkstationLevel.Maintenance)
        {
            _tick.Start();
        }
        else
        {
            _tick.Stop();
        }

        Publish();
    }

    private void OnTick()
    {
        Reassert();
        Regrab();

        var now = Environment.TickCount64;
        // 30_000 ms is 30 seconds. At the 3-second tick that is about every tenth tick. The field
        // starts at 0 and TickCount64 counts from boot, so the first tick already checks.
        if (now - _maintenanceCheckAt < 30_000)
        {
            return;
        }

        _maintenanceCheckAt = now;
        if (State.Tick())
        {
            _log.Info("pos-lock",
                $"обслуживание дольше {PosWorkstationLock.MaintenanceLimit.TotalMinutes} мин — " +
                "рабочее место заперто снова");
        }
    }

    // Once the window is shown, apply the plan again: the grab needs a visible window.
    private void OnOpened(object? sender, EventArgs e) => Apply(State.Level);

    private void Regrab()
    {
        // Only while the plan wants the hook, the display allows a grab and the window is visible.
        if (!_plan.KeyHook || !KioskDisplayServer.TryGrab(Display) || !_window.IsVisible)
        {
            return;
        }

        var before = _grabResult;
        _grabResult = _grab.Grab(_window);
        // Published only when the outcome moves. The tick re-grabs every 3 seconds and would
        // otherwise raise Changed each time.
        if (before != _grabResult)
        {
            Publish();
        }
    }

    private void Reassert()
    {
        if (_disposed || !_plan.Fullscreen || _window.WindowState == WindowState.FullScreen)
        {
            return;
        }

        var now = Environment.TickCount64;
        // The tick itself runs only every 3 seconds, so this 1-second throttle mainly limits the
        // extra calls posted from OnWindowProperty.
        if (now - _reassertedAt < ReassertInterval.TotalMilliseconds)
        {
            return;
        }

        _reassertedAt = now;
        if (!_window.IsVisible)
        {
            _window.Show();
        }

        _window.WindowState = WindowState.FullScreen;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e) => OnKey(e, down: true);

    private void OnKeyUp(object? sender, KeyEventArgs e) => OnKey(e, down: false);

    /// <summary>
    /// The keyboard layer. <see cref="AvaloniaKioskKeys.Decide"/> judges each key:
    /// swallowed keys are marked handled, and the maintenance chord raises
    /// <see cref="MaintenanceRequested"/>.
    /// </summary>
    private void OnKey(KeyEventArgs e, bool down)
    {
        if (!_plan.KeyHook)
        {
            return;
        }

        // Any other verdict leaves the key unhandled, so it reaches the window's controls.
        switch (AvaloniaKioskKeys.Decide(_filter, e.Key, e.KeyModifiers, down))
        {
            case ScreenKeyVerdict.Swallow:
                e.Handled = true;
                return;

            case ScreenKeyVerdict.Maintenance:
                e.Handled = true;
                MaintenanceRequested?.Invoke();
                return;
        }
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // An owner closing or the OS shutting down is let through; any other close
        // is refused while the plan guards the window.
        if (!_plan.CloseGuard || e.IsProgrammatic || e.CloseReason is WindowCloseReason.OwnerWindowClosing or WindowCloseReason.OSShutdown)
        {
            return;
        }

        e.Cancel = true;
        _log.Info("pos-lock", "закрытие окна отменено: рабочее место заперто (выход — Ctrl+Shift+F12 и PIN администратора)");
    }

    private void OnActivated(object? sender, EventArgs e) => Regrab();

    private void OnDeactivated(object? sender, EventArgs e)
    {
        if (!_plan.Refocus || _disposed)
        {
            return;
        }

        // Deferred to the dispatcher. Plan and disposal are checked again inside because either
        // can change before the posted action runs.
        Dispatcher.UIThread.Post(() =>
        {
            //Another of the app's windows, such as a maintenance dialog, is active: leave it.
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime life &&
                life.Windows.Any(w => w.IsActive))
            {
                return;
            }

            if (_plan.Refocus && !_disposed && _window.IsVisible)
            {
                _window.Activate();
            }
        });
    }

    private void OnWindowProperty(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Fullscreen was left while the plan wants it: take it back.
        if (e.Property == Window.WindowStateProperty &&
            _plan.Fullscreen && _window.WindowState != WindowState.FullScreen)
        {
            // Posted rather than run inside the property change. Reassert checks its own
            // conditions again when it runs.
            Dispatcher.UIThread.Post(Reassert);
        }
    }

    /// <summary>
    /// One diagnostic line when the picture changes and a change event. The tick would
    /// otherwise ship an identical line every time.
    /// </summary>
    private void Publish()
    {
        if (_disposed)
        {
            return;
        }

        var line =
            PosWorkstationLock.Describe(State.Level, _plan, Hook, OsLock, Autostart) +
            " display=" + Display.ToString().ToLowerInvariant();

        if (line != _lastLine)
        {
            _lastLine = line;
            _log.Info("pos-lock", line);
        }

        Changed?.Invoke();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before anything is torn down, so a handler that fires during teardown returns early.
        _disposed = true;
        _tick.Stop();
        // Released here, so the keyboard is not left grabbed after the guard is gone.
        _grab.Release();
        State.Changed -= Apply;
        _window.Closing -= OnClosing;
        _window.Activated -= OnActivated;
        _window.Deactivated -= OnDeactivated;
        _window.PropertyChanged -= OnWindowProperty;
        _window.Opened -= OnOpened;
        _window.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
        _window.RemoveHandler(InputElement.KeyUpEvent, OnKeyUp);
    }
}
