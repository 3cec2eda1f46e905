using System.Diagnostics;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Garvora.Kiosk.App.Platform;
using Garvora.Pos.App.Screens;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Design.Keyboard;
using Garvora.Pos.Taking;

namespace Garvora.Pos.App.Design.TextInput;

/// <summary>
/// The POS design window's text input. One policy (PosDesignTextInputPolicy) decides, and
/// this class shows the decided surface exactly once per field:
///
///   plain  — a plain TextBox and the system keyboard (hardware keyboards get the standard
///            behaviour: type, backspace, Return — no design-specific shortcut);
///   register — the design window's own multitool PosDesignKeyboardPad pops out under the
///            field WE STILL TYPE INTO, focus never leaves the field, there is no OS keyboard,
///            no focus steal, and the window keeps its full height;
///   numeric  — the SAME PosNumpadPad the taking screen uses, bound to the same field (manual
///            codes/quantity on POS-04 behave exactly like POS-03's).
///
/// Decided per the spec, order fixed:
///   1. OS screen keyboard active → `DenyOsKeyboard`, nothing else;
///   2. numeric + not forced-onscreen → `Numpad`;
///   3. forced-onscreen → `Register`;
///   4. mouse on controlled qualified desktop → `Plain` (the desktop keyboard is present);
///   5. kiosk / device-controlled → `Register`;
///   6. unqualified desktop → `Plain`;
///   touch → always `Register`.
///
/// A touch or pen press counts as "touch", as does a touchscreen device behind this Linux X11
/// app (`/proc/bus/input/devices`), GARVORA_POS_REGISTER_KEYBOARD=1 or --register-keyboard.
/// Whether a system keyboard is present comes from the desktop (XDG_CURRENT_DESKTOP and its
/// screen-keyboard setting), not from an operator setting.
///
/// This class owns nothing else (no list, no record, no status, no clock): the only state is
/// which field the shown keyboard belongs to and the display-only detection caches above.
/// </summary>
internal static class PosDesignTextInput
{
    // Cached OS facts. Display identity only — none of these is a field value or a POS
    // decision input beyond the spec's rule 4. Each is read once per process.
    static bool _touchSeen;
    static bool? _system;
    static bool? _touchDevice;

    /// Host hook for the OS lock this window's own Topmost flag cannot show. A set hook
    /// is an observation of the real state: this window has no offer of its own.
    public static Func<bool>? LockProbe { get; set; }

    // The latest decision, for the UI checkpoint's truth (a shown numpad with NoOsKeyboard
    // cannot be a register).
    public static PosTextInputDecision? LastDecision { get; private set; }

    // Raised with the shown keyboard's height above the client's bottom edge, and with 0 when
    // it goes, so the screen column can lift its buttons above the panel. Per top level.
    public static event Action<TopLevel, double>? InsetChanged;

    /// Resolves this window's translated strings and keyboard texts: exactly one
    /// place, so the window language and the keyboard labels always come from the
    /// same translation table.
    internal static PosDesignKeyboardTexts KeyboardTexts(string locale)
    {
        // Null becomes "", and only the part before the first '-' or '_' is kept: "pt-BR" and
        // "en_us" give "pt" and "en", and an empty locale gives an empty language.
        var l = (locale ?? "").ToLowerInvariant().Split('-', '_')[0];
        // The code "ge" is read as "ka", so both select the same translations.
        if (l == "ge")
        {
            l = "ka";
        }

        // An empty language reads the table's default entry rather than asking Get for a language.
        var text = new PosText(k => l.Length == 0
            ? PosAppStrings.Table[k]
            : PosAppStrings.Table.Get(k, l));
        return PosDesignKeyboardTexts.For(text);
    }

    // A register kiosk with no OS screen keyboard: the touch proof has to register there
    // even under a plain X session with no touch device at all (headless verification).
    static bool ForceRegister =>
        Environment.GetEnvironmentVariable("GARVORA_POS_REGISTER_KEYBOARD") == "1"
        || Environment.GetCommandLineArgs().Contains("--register-keyboard", StringComparer.OrdinalIgnoreCase);

    // Wires one field to the policy exactly once. Called by the window for every text field it
    // builds; calling it twice on a field is a no-op.
    public static void Attach(this TextBox field, PosDesignFieldKind kind, string locale)
    {
        // The kind is nullable, so its presence alone marks an attached field; an attached kind is
        // never cleared here.
        if (field.GetValue(KindProperty).HasValue)
        {
            return; // already decided: the policy runs once per control
        }

        field.SetValue(KindProperty, kind);
        field.SetValue(LocaleProperty, locale);
        // A MaxLength of 0 means no limit, so only a field without its own limit gets the policy's
        // limit for its kind.
        if (field.MaxLength == 0)
        {
            field.MaxLength = PosDesignTextInputPolicy.MaxLength(kind);
        }

        if (kind == PosDesignFieldKind.Numeric)
        {
            // Hardware keyboards keep their own numeric rules on every OS; the touch
            // minus is a sign input, and the register keeps the literal character.
            PosNumericField.Set(field, false);
        }

        var trigger = PosFocusTrigger.OnFocus;
        var triggerAt = 0L;

        // A press records how the field is being reached; a focus that follows within 800 ms
        // keeps that trigger. A touch press on a field that is already focused (no new focus
        // event) opens the keyboard itself.
        field.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            var touch = e.Pointer.Type is PointerType.Touch or PointerType.Pen;
            if (touch)
            {
                _touchSeen = true; // later programmatic opens may reach the register
            }

            trigger = touch ? PosFocusTrigger.Touch : PosFocusTrigger.Mouse;
            triggerAt = Environment.TickCount64;
            // A press on the already-focused field raises no GotFocus, so the press opens the
            // keyboard itself; IsShownFor keeps a second press from replacing a keyboard that is
            // already up for this field.
            if (touch && field.IsFocused && !Presenter.IsShownFor(field))
            {
                Dispatcher.UIThread.Post(() => Open(field, PosFocusTrigger.Touch));
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: true);

        field.GotFocus += (_, _) =>
        {
            // TickCount64 is in milliseconds: a press at 10000 and focus at 10500 keeps the
            // press's trigger, while focus at 11000 (tab, or a programmatic focus) counts as
            // OnFocus. Before any press triggerAt is 0, so the gap is the whole uptime and the
            // trigger is OnFocus.
            var t = Environment.TickCount64 - triggerAt < 800 ? trigger : PosFocusTrigger.OnFocus;
            Dispatcher.UIThread.Post(() =>
            {
                // The open is posted, so focus may already have moved on by the time it runs; only
                // a field still focused opens.
                if (field.IsFocused)
                {
                    Open(field, t);
                }
            });
        };

        // Posted so the focus manager already reports the element that received focus.
        field.LostFocus += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            // Focus moves within the panel (shift, symbols, cells all focus nothing): only a
            // real leave hides it. If another attached field now holds focus, it owns the
            // keyboard and nothing is hidden here.
            if (TopLevel.GetTopLevel(field)?.FocusManager?.GetFocusedElement() is TextBox other && other.GetValue(KindProperty).HasValue)
            {
                return; // the next field owns the keyboard now
            }

            // HideIfFor also hides nothing if this field was focused again in the meantime.
            Presenter.HideIfFor(field);
        });

        field.DetachedFromVisualTree += (_, _) => Presenter.HideIfFor(field);
    }

    // Opens the surface the spec decided for this field, right now. Returns the decision so a
    // checkpoint can show WHY; never sets or clears the field.
    public static PosTextInputDecision Open(TextBox field, PosFocusTrigger trigger)
    {
        // An unattached field is treated as Text.
        var kind = field.GetValue(KindProperty) ?? PosDesignFieldKind.Text;
        var decision = PosDesignTextInputPolicy.Decide(kind, trigger, CurrentEnvironment(field));
        // Recorded before anything is shown, so a Plain decision is recorded too.
        LastDecision = decision;
        var locale = field.GetValue(LocaleProperty);

        switch (decision.Mode)
        {
            // Plain shows no surface of this class.
            case PosTextInputMode.Plain:
                // The field that just refused to be covered comes onto the screen first.
                Presenter.Hide();
                Dispatcher.UIThread.Post(() => field.BringIntoView(), DispatcherPriority.Background);
                break;
            case PosTextInputMode.Register:
                Presenter.ShowRegister(field, kind, locale);
                break;
            case PosTextInputMode.Numpad:
                Presenter.ShowNumpad(field, locale);
                break;
        }

        return decision;
    }

    public static void Hide() => Presenter.Hide();

    /// <summary>
    /// True while a keyboard is shown (free placement: the window holds its full height
    /// and its panel is raised above the screen's own bottom buttons). A display
    /// observation only; no POS decision reads it.
    /// </summary>
    public static bool IsVisible => Presenter.IsVisible;

    /// <summary>
    /// Attaches <paramref name="apply"/> to this window's keyboard inset: called with
    /// the shown keyboard's height while a keyboard is up, and with 0 the moment it goes.
    /// Display only (free placement never moves a field or hides the keyboard).
    /// </summary>
    public static void TrackInset(Control element, Action<double> apply)
    {
        // The event is static and shared by every window, so only changes for this element's own
        // top level reach apply.
        void Changed(TopLevel top, double h)
        {
            if (TopLevel.GetTopLevel(element) == top)
            {
                apply(h);
            }
        }

        element.AttachedToVisualTree += (_, _) =>
        {
            // Subscribed only while attached, so the static event holds no detached element.
            InsetChanged += Changed;
            // An element attached while a keyboard is already up gets the current height at once.
            apply(Presenter.InsetFor(TopLevel.GetTopLevel(element)));
        };
        element.DetachedFromVisualTree += (_, _) =>
        {
            InsetChanged -= Changed;
            apply(0); // no keyboard can follow a detached control
        };
    }

    // The FULL current environment: the probe reads display/device/lock facts, never a POS
    // list, record, order, receipt, or history.
    public static PosKbEnvironment CurrentEnvironment(Control field)
    {
        var window = TopLevel.GetTopLevel(field) as Window;
        var lockProbe = LockProbe;
        // A set probe replaces the Topmost check entirely, even when it returns false.
        var locked = lockProbe is not null ? lockProbe() : window?.Topmost ?? false;

        var lockState = KioskDisplayServer.OsLock(KioskDisplayServer.Detect(Environment.GetEnvironmentVariable));
        // Any lock mode other than Off counts as device-controlled.
        var device = lockState != Garvora.Core.ScreenLock.ScreenOsLockMode.Off;

        // The forced flag is also passed on its own, so the policy can apply rule 3 beyond
        // treating it as touch.
        var forced = ForceRegister;
        // Forced, a touch already seen, or a touchscreen device present.
        var touch = forced || _touchSeen || TouchDevicePresent();

        return new PosKbEnvironment(touch, SystemKeyboard(), locked, device, forced);
    }

    // The desktop's own screen-keyboard setting (GNOME), asked once and cached. When the
    // setting cannot be read (no gsettings, or no answer in time) the policy decides from
    // the desktop alone.
    static bool SystemKeyboard()
    {
        // The answer is cached after the first ask, whether true or false.
        if (_system is { } cached)
        {
            return cached;
        }

        bool? gsettings = null;
        try
        {
            using var p = Process.Start(new ProcessStartInfo("gsettings",
                "get org.gnome.desktop.a11y.applications screen-keyboard-enabled")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            });
            // After 2000 ms without exit the setting stays unknown (null).
            if (p is not null && p.WaitForExit(2000))
            {
                gsettings = PosDesignTextInputPolicy.ParseGsettingsBool(p.StandardOutput.ReadToEnd());
            }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // no gsettings at all
        }

        // Cached even when gsettings gave no answer, so gsettings is never started twice.
        _system = PosDesignTextInputPolicy.LinuxSystemKeyboard(
            Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP"), gsettings);
        return _system.Value;
    }

    // A touchscreen on /proc/bus/input/devices: a plugged-in touchpad ("Touchpad") is a
    // mouse and does not count.
    static bool TouchDevicePresent()
    {
        if (_touchDevice is { } cached)
        {
            return cached;
        }

        try
        {
            // Only "N: Name=" lines are read; a name containing "Touchscreen" counts, one
            // containing "TouchPad" in any letter case does not.
            _touchDevice = System.IO.File.ReadLines("/proc/bus/input/devices")
                .Where(l => l.StartsWith("N: Name=", StringComparison.Ordinal))
                .Any(l => l.Contains("touch", StringComparison.OrdinalIgnoreCase)
                          && !l.Contains("touchpad", StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable device list is cached as no touchscreen for the rest of the process.
            _touchDevice = false;
        }

        return _touchDevice.Value;
    }

    static readonly AttachedProperty<PosDesignFieldKind?> KindProperty =
        AvaloniaProperty.RegisterAttached<TextBox, PosDesignFieldKind?>(
            "PosDesignFieldKind", typeof(PosDesignTextInput));

    static readonly AttachedProperty<string?> LocaleProperty =
        AvaloniaProperty.RegisterAttached<TextBox, string?>(
            "PosDesignFieldLocale", typeof(PosDesignTextInput));

    // The one surface this window shows at a time and the one field it belongs to, placed on
    // the hosting top level's OverlayLayer; a new surface replaces the old one there. It is
    // hidden when its field leaves the visual tree.
    static readonly KeyboardPresenter Presenter = new();

    sealed class KeyboardPresenter
    {
        // The visible surface (pad or numpad) and where it lives, plus the register pad,
        // which is reset and reused while it is the shown surface.
        Control? _shown;
        OverlayLayer? _layer;
        TopLevel? _top;
        TextBox? _field;
        PosDesignKeyboardPad? _pad;
        double _height;
        // The hosting window's client-height subscription: a resize fits the SHOWN
        // keyboard, it never hides it. Disposed with the shown surface.
        IDisposable? _sizeSub;

        public bool IsVisible => _shown is not null;

        /// <summary>
        /// True only while a surface is up and it is bound to this very field.
        /// </summary>
        public bool IsShownFor(TextBox field) => _shown is not null && ReferenceEquals(_field, field);

        // The height this window's keyboard occupies above the client's bottom edge (0 for
        // any other top level).
        public double InsetFor(TopLevel? top) => top is not null && ReferenceEquals(top, _top) ? _height : 0;

        public void HideIfFor(TextBox field)
        {
            // A field that holds focus again keeps its keyboard.
            if (ReferenceEquals(_field, field) && !field.IsFocused)
            {
                Hide();
            }
        }

        public void Hide()
        {
            if (_shown is null)
            {
                return;
            }

            // The subscription goes with the surface, so a later resize can no longer re-place a
            // hidden one.
            _layer?.Children.Remove(_shown);
            _sizeSub?.Dispose();
            // Kept before clearing so the 0 inset is still reported to the top level that showed
            // the keyboard.
            var top = _top;
            _shown = _layer = null;
            _top = null;
            _field = null;
            _height = 0;
            if (top is not null)
            {
                InsetChanged?.Invoke(top, 0);
            }
        }

        // The register for the focused field: a shown pad is rebound and reset, never
        // duplicated; otherwise a new pad is placed under the field.
        public void ShowRegister(TextBox field, PosDesignFieldKind kind, string? locale)
        {
            // Shift starts on only for a kind that asks for a capital start and only while the
            // field is empty.
            var state = PosKbState.For(locale, PosDesignTextInputPolicy.CapitalStart(kind)
                                               && string.IsNullOrEmpty(field.Text));
            // The pad reads its target through () => _field, so rebinding _field moves a shown pad
            // to the new field; Reset keeps the rest of its state and changes only Shift.
            if (_pad is not null && ReferenceEquals(_shown, _pad))
            {
                _field = field;
                _pad.Reset(_pad.State with { Shift = state.Shift });
                return;
            }

            _pad = new PosDesignKeyboardPad(PosDesignTextInput.KeyboardTexts(locale), locale, state,
                () => _field, Hide);

            Present(field, _pad);
        }

        // The shared numpad, bound to the same field — manual codes and quantity behave exactly
        // like POS-03. Decimals use the current culture's separator.
        public void ShowNumpad(TextBox field, string? locale)
        {
            var separator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            // The code and quantity callbacks are no-ops: here the pad only types into the field.
            var numpad = new PosNumpadPad(
                PosNumpadTexts.For(locale),
                separator,
                target: () => _field,
                preview: _ => null,
                submitCode: _ => { },
                armQty: _ => { },
                armed: () => null,
                close: Hide);

            var chrome = new Border
            {
                Child = numpad,
                Padding = new(8),
                MaxWidth = 420,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            chrome.Res(Border.BackgroundProperty, "Pos.BgPanel");
            Present(field, chrome);
        }

        void Present(TextBox field, Control content)
        {
            // Hiding first keeps one surface per window and reports a 0 inset before the new
            // height.
            Hide();
            var top = TopLevel.GetTopLevel(field);
            var layer = top is not null ? OverlayLayer.GetOverlayLayer(top) : null;
            // Without a top level or overlay layer nothing is shown and the presenter stays
            // cleared.
            if (top is null || layer is null)
            {
                return;
            }

            _top = top;
            _layer = layer;
            _field = field;
            _shown = content;
            layer.Children.Add(content);
            Place();
            _sizeSub = top.GetObservable(TopLevel.ClientSizeProperty)
                .Subscribe(new SizeObserver(Place));

            // The field comes back into view above the shown surface.
            Dispatcher.UIThread.Post(() => field.BringIntoView(), DispatcherPriority.Background);
        }

        // Measures the shown surface at its width and anchors it to the bottom of the hosting
        // window's client area; the window keeps its full height.
        void Place()
        {
            if (_shown is not { } content || _top is not { } top)
            {
                return;
            }

            var client = top.ClientSize;
            // The register pad fits itself to the client height; the numpad is unchanged.
            if (content is PosDesignKeyboardPad pad)
            {
                pad.FitTo(client.Height);
            }

            // With a 1280-wide client the right-aligned numpad is 420 wide at left 860, and the
            // centred register is 1100 wide at left (1280 - 1100) / 2 = 90.
            var width = content.HorizontalAlignment == HorizontalAlignment.Right
                ? Math.Min(content.MaxWidth, client.Width)
                : Math.Min(client.Width, 1100);
            content.Width = width;
            content.Measure(new Size(width, client.Height));
            // Capped to the client, so the surface never starts above the top edge.
            var desiredHeight = Math.Min(content.DesiredSize.Height, client.Height);

            Canvas.SetLeft(content, content.HorizontalAlignment == HorizontalAlignment.Right
                ? client.Width - width
                : (client.Width - width) / 2);
            // With an 800-high client and a 300-high surface the top is 500, flush with the bottom
            // edge.
            Canvas.SetTop(content, client.Height - desiredHeight);
            // A change under half a pixel raises no event, so resizes that keep the height do not
            // re-lay the column.
            if (Math.Abs(desiredHeight - _height) >= 0.5)
            {
                // A keyboard opening raises the panel above the screen's own bottom
                // buttons (the column listens); a resize reports the same change.
                _height = desiredHeight;
                InsetChanged?.Invoke(top, desiredHeight);
            }
        }
    }

    // Plain delegate observer (no Rx dependency); the subscription lives with the shown
    // surface and its subject is the TopLevel.
    sealed class SizeObserver(Action changed) : IObserver<Size>
    {
        /// <summary>
        /// Completion and errors of the size stream are ignored; the subscription ends only by
        /// Dispose.
        /// </summary>
        public void OnCompleted() { }
        public void OnError(Exception error) { }
        public void OnNext(Size value) => changed();
    }
}
