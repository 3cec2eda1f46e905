using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Garvora.Pos.App.Ui;

/// <summary>
/// Touch and keyboard gestures shared by selectable lists and ordinary buttons.
/// A tap (or Enter) performs the primary action, while a deliberate ~0.55 s hold
/// on the same target performs the follow-up. The hold consumes only the release
/// of its own press, so a quick tap keeps firing every ordinary click handler
/// bound to the same control.
/// </summary>
internal static class PosTouch
{
    internal static TimeSpan HoldDelay { get; set; } = TimeSpan.FromMilliseconds(550);

    /// <summary>
    /// The slop an otherwise-still finger may drift before a press is a drag.
    /// </summary>
    internal const double HoldSlop = 12;

    private static readonly AttachedProperty<bool> HoldWiredProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>(
            "HoldWired", typeof(PosTouch), false);

    /// <summary>
    /// A press-and-hold that stays still fires <paramref name="onHold"/> while the finger is
    /// still down; a drift beyond <see cref="HoldSlop"/> or a scroll of the enclosing
    /// <see cref="ScrollViewer"/> cancels it, so flicks keep scrolling. Routed at Tunnel so
    /// it sees the press before the control's own handlers.
    /// </summary>
    public static void LongPress(Control target, Action onHold, Func<bool>? armed = null)
    {
        // All state lives in these closures, one set per target. Only one pointer is tracked, and
        // each new press resets it.
        DispatcherTimer? timer = null;
        IPointer? pointer = null;
        Point start = default;
        Point last = default;
        ScrollViewer? scroll = null;
        var startOffset = 0.0;
        var swallow = false;

        void Stop()
        {
            timer?.Stop();
            timer = null;
            pointer = null;
        }

        bool Drifted(Point now) =>
            Math.Abs(now.X - start.X) > HoldSlop || Math.Abs(now.Y - start.Y) > HoldSlop;

        // A vertical scroll of more than 1 unit in the ancestor ScrollViewer since the press
        // cancels the hold.
        bool Scrolled() =>
            scroll is not null && Math.Abs(scroll.Offset.Y - startOffset) > 1;

        void Fire()
        {
            // Read before Stop, because Stop clears pointer.
            var capturedPointer = pointer;
            Stop();
            // Set so the release of this same press is consumed and the primary click does not
            // also fire.
            swallow = true;
            // Release the capture the press took, so the hold leaves no stuck pointer behind.
            capturedPointer?.Capture(null);
            onHold();
        }

        void OnPressed(object? _, PointerPressedEventArgs e)
        {
            Stop();
            swallow = false;
            var point = e.GetCurrentPoint(target);
            // The earlier timer is already stopped here. A non-left press, or one made while armed
            // returns false, starts no hold.
            if (!point.Properties.IsLeftButtonPressed || (armed is not null && !armed()))
            {
                return;
            }
            pointer = e.Pointer;
            start = last = e.GetPosition(target);
            scroll = target.FindAncestorOfType<ScrollViewer>();
            startOffset = scroll?.Offset.Y ?? 0;
            timer = new DispatcherTimer(DispatcherPriority.Input) { Interval = HoldDelay };
            timer.Tick += (_, _) =>
            {
                // Everything is rechecked at the tick. The finger may have lifted, the target may
                // be hidden or disabled, or the list may have moved.
                if (pointer is null || !target.IsEffectivelyVisible
                    || !target.IsEffectivelyEnabled || Drifted(last) || Scrolled())
                {
                    Stop();
                    return;
                }
                Fire();
            };
            timer.Start();
        }

        void OnMoved(object? _, PointerEventArgs e)
        {
            if (pointer is null || e.Pointer != pointer)
            {
                return;
            }
            last = e.GetPosition(target);
            // A drag: the list scrolls, the hold is off for this finger.
            if (Drifted(last))
            {
                Stop();
            }
        }

        void OnReleased(object? _, PointerReleasedEventArgs e)
        {
            // The flag is cleared on the next release whichever pointer it comes from. Only a
            // left-button release is marked handled.
            if (swallow)
            {
                // Consume only the release of the press that fired the hold.
                swallow = false;
                if (e.InitialPressMouseButton == MouseButton.Left)
                {
                    e.Handled = true;
                }
                return;
            }
            if (pointer is not null && e.Pointer == pointer)
            {
                Stop();
            }
        }

        void OnCaptureLost(object? _, PointerCaptureLostEventArgs e)
        {
            if (pointer is not null && e.Pointer == pointer)
            {
                Stop();
            }
        }

        // handledEventsToo makes the hold start even when the control's own handlers mark the
        // press handled.
        target.AddHandler(
            InputElement.PointerPressedEvent, OnPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        target.AddHandler(
            InputElement.PointerMovedEvent, OnMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
        target.AddHandler(
            InputElement.PointerReleasedEvent, OnReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
        target.AddHandler(
            InputElement.PointerCaptureLostEvent, OnCaptureLost, RoutingStrategies.Direct | RoutingStrategies.Bubble,
            handledEventsToo: true);
        // Without this, a timer started before detaching could fire onHold on a removed control.
        target.DetachedFromVisualTree += (_, _) => Stop();
    }

    /// <summary>
    /// The follow-up gesture: a right-button release for mice and touchpads, a long touch / pen
    /// hold (<see cref="LongPress"/>), or the keyboard menu keys (Apps, Shift+F10) on a focused
    /// target. Each consumes its event and runs <paramref name="onHold"/>.
    /// </summary>
    /// <param name="enabled">Gate for all three gestures; <c>null</c> means always enabled.</param>
    public static void Hold(Control target, Action onHold, Func<bool>? enabled = null)
    {
        // Idempotent: a second wiring of the same control would run the follow-up twice.
        if (target.GetValue(HoldWiredProperty))
        {
            return;
        }
        target.SetValue(HoldWiredProperty, true);
        // The right-click runs on the bubbling release, including releases already marked handled.
        target.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {
            // A null gate counts as enabled, because null != false.
            if (e.InitialPressMouseButton == MouseButton.Right && enabled?.Invoke() != false)
            {
                e.Handled = true;
                onHold();
            }
        }, RoutingStrategies.Bubble, handledEventsToo: true);
        // The same gate is evaluated at each press, so a hold can be disabled between presses.
        LongPress(target, onHold, () => enabled?.Invoke() ?? true);
        // Tunnel with handledEventsToo false means a key already handled further out never opens
        // the menu.
        target.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (!IsMenuKey(e) || enabled?.Invoke() == false)
            {
                return;
            }
            e.Handled = true;
            onHold();
        }, RoutingStrategies.Tunnel, handledEventsToo: false);
    }

    /// <summary>The keyboard's own spelling of the menu gesture:
    /// the dedicated key, or Shift+F10.</summary>
    internal static bool IsMenuKey(KeyEventArgs e) =>
        e.Key == Key.Apps
        || (e.Key == Key.F10 && e.KeyModifiers == KeyModifiers.Shift);

    /// <summary>Whether <see cref="Hold"/> has already been wired on a control.</summary>
    internal static bool IsHoldWired(Control target) => target.GetValue(HoldWiredProperty);
}
