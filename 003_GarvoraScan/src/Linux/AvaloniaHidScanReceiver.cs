using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Garvora.Scan.Classify;
using Garvora.Scan.Hid;

namespace Garvora.Scan.Linux;

/// <summary>
/// The keyboard-wedge receiver for Avalonia: observes key events on a visual root
/// (an app window) and turns the reader's keystrokes into scans.
/// </summary>
/// <remarks>
/// <para>
/// Keystrokes are read with <c>AddHandler</c> on a <b>tunnelling</b> route, so the reader
/// is seen before the focused control sees it. In <see cref="HidCaptureMode.Auto"/> a
/// focused, editable text input owns its keystrokes.
/// </para>
/// <para>
/// When <see cref="StripScanFromField"/> is on, the text a scan typed into the focused
/// text box is removed again once the scan is complete.
/// </para>
/// </remarks>
public sealed class AvaloniaHidScanReceiver : IScanSource
{
    private readonly Control _root;
    private readonly Func<long> _wallClock;
    private readonly Func<long> _mono;
    private readonly DispatcherTimer _idle;
    private Action<ScanEvent>? _sink;

    /// <summary>
    /// Removes the scanned symbol's text from a focused field (default on) — only in a
    /// field that advanced by exactly the symbol: a field that also holds other
    /// keystrokes keeps them, intact.
    /// </summary>
    public bool StripScanFromField { get; set; } = true;

    /// <summary>The device id stamped on every scan.</summary>
    public string? DeviceId { get; set; }

    /// <summary>
    /// Observes <paramref name="root"/>; the visual root's <see cref="TopLevel.FocusManager"/>
    /// is what decides whether a text input owns the keystrokes.
    /// </summary>
    public AvaloniaHidScanReceiver(Control root, HidScanConfig? config = null,
        Func<long>? wallClock = null, Func<long>? monotonic = null)
    {
        _root = root ?? throw new ArgumentNullException(nameof(root));
        _wallClock = wallClock ?? ScanEvent.NowMs;
        // Whole seconds and the remainder are converted separately, so precision is kept and no
        // product overflows. For example, a timestamp of 25,000,000 at a frequency of 10,000,000
        // gives 2 s plus a remainder of 5,000,000 ticks, which is 2500 ms.
        _mono = monotonic ?? (() =>
        {
            long ts = Stopwatch.GetTimestamp(), f = Stopwatch.Frequency;
            return ts / f * 1000L + ts % f * 1000L / f;
        });
        Session = new HidScanSession(config);
        // DispatcherTimer ticks on the UI thread, so OnIdle never runs at the same time as the key
        // handlers.
        _idle = new DispatcherTimer(DispatcherPriority.Input);
        _idle.Tick += OnIdle;
    }

    /// <summary>The keystroke session — for tests.</summary>
    public HidScanSession Session { get; }

    /// <summary><see cref="HidCaptureMode"/>.</summary>
    public HidCaptureMode CaptureMode { get; set; }

    /// <inheritdoc/>
    public bool IsRunning => _sink is not null;

    /// <summary>Fires once per scan (manual takeover included).</summary>
    public event Action<ScanEvent>? Scanned;

    /// <inheritdoc/>
    public void Start(Action<ScanEvent> sink)
    {
        // Stop removes the handlers first, so a restart never registers them twice. A restart also
        // drops any half-read scan.
        if (_sink is not null) Stop();
        _sink = sink;
        _root.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);
        // Characters that arrive as text input rather than as key presses are read the same way.
        _root.AddHandler(InputElement.TextInputEvent, OnTextInput, RoutingStrategies.Tunnel, handledEventsToo: false);
    }

    /// <inheritdoc/>
    public void Start() => Start(_ => { });

    /// <inheritdoc/>
    public void Stop()
    {
        _root.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
        _root.RemoveHandler(InputElement.TextInputEvent, OnTextInput);
        _idle.Stop();
        Session.Reset();
        _sink = null;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        var key = Map(e.Key, e.PhysicalKey, e.KeyModifiers);
        if (key is null) return;
        if (Handle(key)) e.Handled = true;
    }

    private void OnTextInput(object? sender, TextInputEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Text)) return;
        var handled = false;
        // One text event can carry several characters. They are fed in order, and the event is
        // handled if any one of them was taken.
        foreach (var key in VirtualKeyMap.FromText(e.Text))
            handled |= Handle(key);
        if (handled) e.Handled = true;
    }

    /// <summary>Maps an Avalonia key + modifiers onto a layout-independent reader key, or null.</summary>
    /// <remarks>
    /// Named keys and F1–F24 map by name. Ctrl+] is recognised by its physical key as well
    /// as by its virtual key. Any other Ctrl or Alt chord maps to its key code; plain text
    /// is left to the text channel.
    /// </remarks>
    internal static HidKey? Map(Key key, PhysicalKey physical, KeyModifiers mods)
    {
        bool ctrl = mods.HasFlag(KeyModifiers.Control),
             shift = mods.HasFlag(KeyModifiers.Shift),
             alt = mods.HasFlag(KeyModifiers.Alt);

        var named = Named(key);
        if (named is not null) return new HidKey(named, null, ctrl, shift, alt);

        // F1–F24 are contiguous in Avalonia; the named switch above cannot enumerate them,
        // so they are checked as a range instead of 24 arms.
        if (key is >= Key.F1 and <= Key.F24)
            return new HidKey($"F{(int)key - (int)Key.F1 + 1}", null, ctrl, shift, alt);

        // Ctrl+] is the control chord for GS (0x1D). The physical key is checked because on some
        // layouts the virtual key at that position is not OemCloseBrackets.
        if (ctrl && (physical == PhysicalKey.BracketRight || key == Key.OemCloseBrackets))
            return new HidKey("]", nameof(PhysicalKey.BracketRight), ctrl, shift, alt);

        if (ctrl || alt)
            return new HidKey($"K{(int)key:X2}", null, ctrl, shift, alt);
        return null; // plain text: the text channel carries it
    }

    private static string? Named(Key key) => key switch
    {
        Key.Enter => "Enter",
        Key.Tab => "Tab",
        Key.Back => "Backspace",
        Key.Escape => "Escape",
        Key.PageUp => "PageUp",
        Key.PageDown => "PageDown",
        Key.End => "End",
        Key.Home => "Home",
        Key.Left => "ArrowLeft",
        Key.Up => "ArrowUp",
        Key.Right => "ArrowRight",
        Key.Down => "ArrowDown",
        Key.Insert => "Insert",
        Key.Delete => "Delete",
        Key.LeftShift or Key.RightShift => "Shift",
        Key.LeftCtrl or Key.RightCtrl => "Control",
        Key.LeftAlt or Key.RightAlt => "Alt",
        Key.LWin or Key.RWin => "Meta",
        Key.CapsLock => "CapsLock",
        Key.NumLock => "NumLock",
        _ => null,
    };

    private bool Handle(HidKey key)
    {
        // This is worked out again on every key, because focus can move in the middle of a scan.
        Session.Capture = CaptureMode switch
        {
            HidCaptureMode.Always => true,
            HidCaptureMode.Off => false,
            _ => !IsTextInputFocused(),
        };

        var step = Session.OnKey(key, _mono());
        if (step.Scan is { } scan) Emit(scan);

        // The timer restarts on each key, so it fires only after a gap with no keys. The extra 5
        // ms means that, for example, a 50 ms setting fires at 55 ms, once FlushIfIdle's own clock
        // can already count the gap as elapsed.
        if (Session.Config.IdleFlushMs > 0 && Session.Pending > 0)
        {
            _idle.Stop();
            _idle.Interval = TimeSpan.FromMilliseconds(Session.Config.IdleFlushMs + 5);
            _idle.Start();
        }
        return step.Handled && CaptureMode != HidCaptureMode.Off;
    }

    private void OnIdle(object? sender, EventArgs e)
    {
        _idle.Stop();
        // FlushIfIdle can return null, and then nothing is emitted.
        if (Session.FlushIfIdle(_mono()) is { } scan) Emit(scan);
    }

    /// <summary>
    /// Ends the pending keys with an Enter that reached the window before this receiver and hands
    /// the scan to <paramref name="input"/> first (with none, to the sink); false when the Enter ends no scan.
    /// The terminator of a scan the pause already ended goes on to <paramref name="input"/>, which has the
    /// scan's text but not the scan.
    /// </summary>
    public bool CompleteOnEnter(IHidDirectInput? input)
    {
        var step = Session.OnKey(new HidKey("Enter", null, false, false, false), _mono());
        if (step.Scan is not { } scan) return input is null && step.Handled;
        _idle.Stop();
        Emit(scan, input);
        return true;
    }

    private void Emit(HidScan scan, IHidDirectInput? direct = null)
    {
        // Manual takeover built the whole string itself — there is no echo to remove.
        if (!scan.Manual && StripScanFromField) StripFromFocusedField(scan.Raw);
        var evt = new ScanEvent(scan.Raw, source: scan.Manual ? ScanSource.Manual : ScanSource.HidWedge,
            utcMs: _wallClock())
        {
            DeviceId = DeviceId,
            Via = "hid",
            HidTiming = scan.Timing,
        };
        if (direct?.OnHidScan(evt) != true) _sink?.Invoke(evt);
        Scanned?.Invoke(evt);
    }

    private InputElement? Focused()
        => TopLevel.GetTopLevel(_root)?.FocusManager?.GetFocusedElement() as InputElement;

    /// <summary>
    /// A read-only TextBox does not own its keystrokes. An AutoCompleteBox always does, and a
    /// ComboBox does only while it is editable.
    /// </summary>
    private bool IsTextInputFocused() => Focused() switch
    {
        TextBox t => !t.IsReadOnly,
        AutoCompleteBox => true,
        ComboBox { IsEditable: true } => true,
        _ => false,
    };

    private void StripFromFocusedField(string raw)
    {
        // Only a TextBox is stripped. Other focused inputs keep the scan's echo.
        if (Focused() is not TextBox box || box.Text is not { } text) return;
        var payload = raw.Replace('\u001D'.ToString(), "", StringComparison.Ordinal); // an embedded GS is manufactured, never typed
        int caret = box.CaretIndex;
        // The caret must sit just after the payload, inside the text, or the field is left
        // unchanged.
        if (payload.Length == 0 || caret < payload.Length || caret > text.Length) return;
        // For example, with text "ab0123", caret 6 and payload "0123", characters 2 to 5 are
        // compared, leaving "ab" and caret 2.
        if (string.CompareOrdinal(text, caret - payload.Length, payload, 0, payload.Length) != 0)
            return; // the text beside the caret is not the scan's
        box.Text = text.Remove(caret - payload.Length, payload.Length);
        // The caret is set after Text because assigning Text can move it.
        box.CaretIndex = caret - payload.Length;
    }
}

/// <summary>Where the receiver takes keystrokes.</summary>
public enum HidCaptureMode
{
    /// <summary>Only when no editable text input has the focus.</summary>
    Auto,

    /// <summary>Always.</summary>
    Always,

    /// <summary>Never: scans are still read, and every key goes on to the focused control.</summary>
    Off,
}
