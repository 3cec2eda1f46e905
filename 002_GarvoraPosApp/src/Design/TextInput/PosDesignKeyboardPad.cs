/*
 * An on-screen keyboard control that lays out key buttons from the current keyboard state and
 * applies each key press to the text box returned by a callback. The constructor builds a header
 * with a hide button and a 24-column grid, then calls Build; FitTo and Reset call Build again when
 * the key height or the state changes. Press passes the target's text, caret and selection to
 * PosDesignKeyboard.Press, writes the result back, rebuilds if the returned state differs, and
 * raises Enter or hides on submit or dismiss. Repeating keys share one timer in _repeat, and
 * _repeated stops the Click that ends a hold from pressing again.
 */
#nullable enable

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Design.Keyboard;

namespace Garvora.Pos.App.Design.TextInput;

internal sealed class PosDesignKeyboardPad : UserControl
{
    private readonly PosDesignKeyboardTexts _tx;
    private readonly string _locale;
    /// <summary>
    /// Called on every press, so the target can change between presses; when it returns null, the
    /// edit is computed against empty text and discarded, but state changes and actions still
    /// apply.
    /// </summary>
    private readonly Func<TextBox?> _target;
    private readonly Action _hide;
    private readonly Grid _grid = new();
    private PosKbState _state;
    private double _keyHeight = 56;
    /// <summary>
    /// The running repeat timer, or null when no key is held.
    /// </summary>
    private DispatcherTimer? _repeat;
    /// <summary>
    /// Set once the current hold has fired at least one repeat; the following Click clears it
    /// instead of pressing.
    /// </summary>
    private bool _repeated;

    public PosDesignKeyboardPad(PosDesignKeyboardTexts tx, string locale, PosKbState state, Func<TextBox?> target, Action hide)
    {
        _tx = tx;
        _locale = locale;
        _state = state;
        _target = target;
        _hide = hide;
        // Neither the pad nor its buttons take focus, so the target text box keeps its caret and
        // selection while keys are tapped.
        Focusable = false;
        IsTabStop = false;

        DockPanel head = new()
        {
            Margin = new Thickness(8, 4, 4, 2)
        };
        Button hideButton = Ux.IconButton("\uE711", tx.Hide, "pos-dm-kb-hide", () => hide());
        hideButton.Focusable = false;
        hideButton.IsTabStop = false;
        DockPanel.SetDock(hideButton, Dock.Right);
        head.Children.Add(hideButton);
        TextBlock title = Ux.Caption(tx.Title);
        title.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(title);

        // Each key is placed at the column given by Columns(row) and spans key.Width columns; for
        // example, a width-2 key at column 4 covers columns 4 and 5.
        const int units = 24;
        for (int i = 0; i < units; i++)
        {
            _grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        }
        _grid.Margin = new Thickness(4, 0, 4, 6);

        DockPanel panel = new() { LastChildFill = true };
        DockPanel.SetDock(head, Dock.Top);
        panel.Children.Add(head);
        panel.Children.Add(_grid);

        Border card = new() { Child = panel, BorderThickness = new Thickness(0, 1, 0, 0) };
        Ux.Res(card, Border.BackgroundProperty, "Pos.BgPanel");
        Ux.Res(card, Border.BorderBrushProperty, "Pos.Border");
        Content = card;
        AutomationProperties.SetAutomationId(this, "pos-dm-kb");
        AutomationProperties.SetName(this, tx.Title);
        // Stops a running repeat when the pad leaves the visual tree, so a held key stops editing.
        DetachedFromVisualTree += (_, _) => StopRepeat();
        Build();
    }

    public PosKbState State => _state;

    public void FitTo(double windowHeight)
    {
        double h = PosDesignTextInputPolicy.KeyHeight(windowHeight);
        // A change under half a unit keeps the existing buttons; for example, going from 56 to
        // 56.3 does not rebuild.
        if (Math.Abs(h - _keyHeight) < 0.5) return;
        _keyHeight = h;
        Build();
    }

    public void Reset(PosKbState state)
    {
        _state = state;
        Build();
    }

    private void Build()
    {
        // Build discards every button, so any repeat tied to an old button is stopped first.
        StopRepeat();
        _grid.Children.Clear();
        _grid.RowDefinitions.Clear();
        PosKbLayout layout = _state.Current;
        for (int r = 0; r < layout.Rows.Count; r++)
        {
            _grid.RowDefinitions.Add(new RowDefinition(new GridLength(_keyHeight)));
            IReadOnlyList<PosKbKey> row = layout.Rows[r];
            IReadOnlyList<int> columns = PosDesignKeyboardLayouts.Columns(row);
            for (int i = 0; i < row.Count; i++)
            {
                Button key = KeyButton(row[i]);
                Grid.SetRow(key, r);
                Grid.SetColumn(key, columns[i]);
                Grid.SetColumnSpan(key, row[i].Width);
                _grid.Children.Add(key);
            }
        }
        // Exposes the layout id, plus "+shift" while shift is on, as the pad's item status.
        AutomationProperties.SetItemStatus(this, layout.Id + (_state.Shift ? "+shift" : ""));
    }

    private Button KeyButton(PosKbKey key)
    {
        Button button = new()
        {
            Content = PosDesignKeyboard.Label(key, _state, _tx),
            Focusable = false,
            IsTabStop = false,
            Margin = new Thickness(2),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        Ux.Role(button, "Pos.Button.Key");
        AutomationProperties.SetAutomationId(button, PosDesignKeyboard.KeyId(key));
        AutomationProperties.SetName(button, PosDesignKeyboard.Name(key, _state, _tx));
        if (key.Kind == PosKbKeyKind.Shift && _state.Shift) button.FontWeight = FontWeight.Bold;
        // A quick tap releases before the first 450 ms tick, so _repeated stays false and the
        // Click presses once.
        button.Click += (_, _) =>
        {
            if (PosDesignKeyboard.Repeats(key) && _repeated)
            {
                _repeated = false;
            }
            else
            {
                Press(key);
            }
        };
        if (PosDesignKeyboard.Repeats(key))
        {
            button.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
            {
                // Tunnel routing lets these handlers see pointer events before the button's own
                // handling; only the left button starts a repeat.
                if (e.GetCurrentPoint(button).Properties.IsLeftButtonPressed) StartRepeat(key);
            }, RoutingStrategies.Tunnel);
            button.AddHandler(InputElement.PointerReleasedEvent, (_, _) => StopRepeat(), RoutingStrategies.Tunnel);
            button.AddHandler(InputElement.PointerCaptureLostEvent, (_, _) => StopRepeat(), RoutingStrategies.Direct | RoutingStrategies.Tunnel);
        }
        return button;
    }

    /// <summary>Holding a repeating key repeats while pressed: the first repeat comes 450 ms
    /// after pressing, then every 70 ms. The Click right
    /// after the hold only re-arms; the key ran once per repeat already.</summary>
    internal void StartRepeat(PosKbKey key)
    {
        StopRepeat();
        _repeated = false;
        DispatcherTimer timer = new(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(450) };
        timer.Tick += (_, _) =>
        {
            // Ignores a tick from a timer that has since been replaced by a newer hold or stopped.
            if (!ReferenceEquals(_repeat, timer)) return;
            _repeated = true;
            timer.Interval = TimeSpan.FromMilliseconds(70);
            Press(key);
        };
        _repeat = timer;
        timer.Start();
    }

    internal void StopRepeat()
    {
        _repeat?.Stop();
        _repeat = null;
    }

    internal bool Repeating => _repeat != null;

    internal void Press(PosKbKey key)
    {
        TextBox? field = _target();
        string text = field?.Text ?? "";
        // The selection is normalised so that SelectionStart 7 and SelectionEnd 3 give start 3 and
        // length 4; with no field the values are -1 and 0.
        int selStart = field == null ? -1 : Math.Min(field.SelectionStart, field.SelectionEnd);
        int selLength = field == null ? 0 : Math.Abs(field.SelectionEnd - field.SelectionStart);
        // The caret falls back to the end of the text, and the MaxLength falls back to 0, when
        // there is no field.
        PosKbEdit edit = PosDesignKeyboard.Press(text, field?.CaretIndex ?? text.Length, selStart, selLength, key, _state, field?.MaxLength ?? 0, _locale);
        if (field != null && edit.Changed)
        {
            field.Text = edit.Text;
            field.CaretIndex = edit.Caret;
            // Collapses the selection at the new caret so the next press inserts there.
            field.SelectionStart = field.SelectionEnd = edit.Caret;
        }
        bool stateChanged = edit.State != _state;
        _state = edit.State;
        // Rebuilds the keys only when the returned state differs, for example after shift or a
        // layout switch, so the labels match the new state.
        if (stateChanged) Build();
        switch (edit.Action)
        {
            case PosKbAction.Submit:
                // The field gets an Enter key-down before the pad hides, so Enter handlers on the
                // field run as they would on a physical Enter.
                if (field != null) RaiseEnter(field);
                _hide();
                break;
            case PosKbAction.Dismiss:
                _hide();
                break;
        }
    }

    /// <summary>
    /// Raises a KeyDown for Enter with the field as its source, routed from the field itself.
    /// </summary>
    private static void RaiseEnter(TextBox field)
    {
        field.RaiseEvent(new KeyEventArgs
        {
            RoutedEvent = InputElement.KeyDownEvent,
            Key = Key.Enter,
            Source = field
        });
    }
}
