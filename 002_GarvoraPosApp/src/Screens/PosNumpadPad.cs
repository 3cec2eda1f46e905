/*
 * Provides an on-screen numpad that works in one of two modes, re-checked on every key press and
 * every refresh. When the target callback returns a text box, keys edit that field's text
 * directly. When it returns null, keys build up an internal buffer that is either armed as a
 * quantity or submitted as a code. Press sends each key to the field path or the buffer path, then
 * calls Refresh. Refresh redraws the value display, the hint line and the armed-quantity badge
 * from whichever source is active.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Garvora.Pos.App.Ui;
using PosAppStrings = global::Garvora.Pos.App.Strings.PosAppStrings;
using PosTaking = global::Garvora.Pos.Taking;

namespace Garvora.Pos.App.Screens;

internal sealed class PosNumpadPad : UserControl
{
    /// <summary>
    /// Returns the field to edit, or null for buffer mode; it is called again on each press and
    /// refresh, so the mode can change between keys.
    /// </summary>
    private readonly Func<TextBox?> _target;
    /// <summary>
    /// Turns the current buffer into a hint line; a null result falls back to the code hint.
    /// </summary>
    private readonly Func<string, string?> _preview;
    private readonly Action<string> _submitCode;
    private readonly Action<int> _armQty;
    private readonly PosTaking.PosNumpadTexts _tx;
    private readonly string _sep;
    private readonly TextBlock _display = Ux.Text("—", "Pos.Text.LineTotal");
    private readonly TextBlock _hint = Ux.Text(" ", "Pos.Text.Caption", italic: true);
    private readonly TextBlock _armedBadge = Ux.Text(" ", "Pos.Text.Caption");
    /// <summary>
    /// Gives the currently armed quantity, which is shown as a badge only in buffer mode.
    /// </summary>
    private readonly Func<int?> _armed;
    private readonly bool _popup;
    /// <summary>
    /// Typed input for buffer mode; it is cleared only after a quantity is armed or a code is
    /// submitted.
    /// </summary>
    private string _buffer = "";

    public PosNumpadPad(PosTaking.PosNumpadTexts tx, string sep,
        Func<TextBox?> target,
        Func<string, string?> preview,
        Action<string> submitCode,
        Action<int> armQty,
        Func<int?> armed,
        Action? close,
        bool popup = false,
        string? blockId = null)
    {
        _armed = armed;
        _popup = popup;
        _tx = tx;
        _sep = sep;
        _target = target;
        _preview = preview;
        _submitCode = submitCode;
        _armQty = armQty;
        // The pad and each key button stay non-focusable, so pressing keys does not move keyboard
        // focus onto the pad.
        Focusable = false;
        var root = new StackPanel();
        _display.TextAlignment = Avalonia.Media.TextAlignment.Right;
        _hint.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;

        var header = new DockPanel { Margin = new Avalonia.Thickness(4, 0, 4, 4) };
        if (close is not null)
        {
            var hide = Ux.Button("✕",
                Ux.Id("pos-touch-numpad-close"),
                close,
                ButtonKind.Normal,
                true);
            hide.Focusable = false;
            AutomationProperties.SetName(hide, tx.Hide);
            ToolTip.SetTip(hide, tx.Hide);
            DockPanel.SetDock(hide, Dock.Right);
            header.Children.Add(hide);
        }
        var info = new StackPanel();
        // Popup and inline instances use different group ids, so each can be told apart by
        // automation.
        info.Children.Add(Ux.Group(
            popup ? "pos-touch-numpad-value" : "pos-numpad-value",
            _display,
            tx.Title));
        var detail = new DockPanel();
        var armedGroup = Ux.Group(
            popup ? "pos-touch-numpad-armed" : "pos-numpad-armed",
            _armedBadge);
        DockPanel.SetDock(armedGroup, Dock.Right);
        detail.Children.Add(armedGroup);
        detail.Children.Add(Ux.Group(
            popup ? "pos-touch-numpad-preview" : "pos-numpad-preview",
            _hint));
        info.Children.Add(detail);
        header.Children.Add(info);
        root.Children.Add(header);

        var grid = new UniformGrid { Columns = 4 };
        // Keys are added row after row, and the UniformGrid fills four columns left to right, so a
        // row boundary in Rows does not by itself start a new grid line.
        foreach (var row in PosTaking.PosNumpad.Rows)
            foreach (var key in row)
                grid.Children.Add(KeyButton(key));
        root.Children.Add(grid);

        Content = blockId is null
            ? root
            : Ux.Group(blockId, root, tx.Title);
        // Fills the display, hint and badge before the first key press.
        Refresh();
    }

    private Button KeyButton(PosTaking.PosNumpadKey k)
    {
        var label = PosTaking.PosNumpad.Label(k, _sep);
        var btn = new Button
        {
            Content = label,
            Focusable = false,
            IsTabStop = false,
            Margin = new Avalonia.Thickness(3),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        };
        Ux.Role(btn, "Pos.Button.Key");
        Ux.Res(btn, Layoutable.MinHeightProperty, "Pos.Size.Chip");
        var code = PosTaking.PosNumpad.Code(k);
        AutomationProperties.SetAutomationId(btn, _popup
            ? Ux.Id("pos-touch-numpad-key-" + code)
            : Ux.Id("pos-numpad-key-" + code));
        AutomationProperties.SetName(btn, label);
        btn.Click += (_, _) => Press(k);
        return btn;
    }

    /// <summary>
    /// Handles one key: it edits the target field if there is one, otherwise the buffer, and always
    /// refreshes afterwards.
    /// </summary>
    internal void Press(PosTaking.PosNumpadKey k)
    {
        var field = _target();
        if (field is not null)
        {
            PressField(field, k);
        }
        else
        {
            PressBuffer(k);
        }
        Refresh();
    }

    private void PressField(TextBox field, PosTaking.PosNumpadKey k)
    {
        // Arming a quantity has no meaning while a field is being edited, so this key does nothing
        // here.
        if (k == PosTaking.PosNumpadKey.EnterQty)
            return;

        if (k == PosTaking.PosNumpadKey.EnterCode)
        {
            // Raises a synthetic Enter key-down on the field, so the field's own Enter handling
            // runs as if the key had been typed.
            field.RaiseEvent(new KeyEventArgs
            {
                RoutedEvent = InputElement.KeyDownEvent,
                Key = Key.Enter,
                Source = field,
            });
            return;
        }

        var text = field.Text ?? "";
        // True when the selection covers the whole text in either direction, which is why Abs is
        // used; for example, "12" selected from 2 back to 0 gives true.
        bool all = text.Length > 0 && Math.Abs(field.SelectionEnd - field.SelectionStart) == text.Length;
        var next = PosTaking.PosNumpad.Edit(text, k,
            PosNumericField.Decimal(field), _sep, all,
            field.MaxLength > 0 ? Math.Min(field.MaxLength, 14) : 14);
        // Returning early on no change leaves the field's selection and caret as they were.
        if (next == text)
            return;
        field.Text = next;
        field.ClearSelection();
        // After an edit the selection is dropped and the caret goes to the end of the new text.
        field.CaretIndex = next.Length;
    }

    private void PressBuffer(PosTaking.PosNumpadKey k)
    {
        switch (k)
        {
            case PosTaking.PosNumpadKey.EnterQty:
            {
                var qty = PosTaking.PosNumpad.BufferQty(_buffer);
                // A buffer that is not a valid quantity is kept, and nothing is armed.
                if (qty is null)
                    return;
                _armQty(qty.Value);
                _buffer = "";
                return;
            }
            case PosTaking.PosNumpadKey.EnterCode:
            {
                var code = PosTaking.PosNumpad.BufferCode(_buffer);
                if (code is null)
                    return;
                // The buffer is emptied before the callback runs, so code reached from the
                // callback already sees an empty Buffer.
                _buffer = "";
                _submitCode(code);
                return;
            }
            default:
                // Buffer edits never use the decimal separator or whole-text selection, and they
                // are limited to 13 characters.
                _buffer = PosTaking.PosNumpad.Edit(_buffer, k, false, _sep, false, 13);
                return;
        }
    }

    internal void Refresh()
    {
        var field = _target();
        if (field is not null)
        {
            // The field's automation name labels it in the hint; a blank name shows "…".
            string name = AutomationProperties.GetName(field) ?? "";
            _display.Text = string.IsNullOrEmpty(field.Text) ? "—" : field.Text;
            _hint.Text = _tx.FieldName(string.IsNullOrWhiteSpace(name) ? "…" : name);
            _armedBadge.Text = "";
            return;
        }
        var armedQty = _armed();
        // An armed quantity of 3 shows as "×3"; with none armed the badge is empty.
        _armedBadge.Text = armedQty is { } n ? "×" + n : "";
        _display.Text = _buffer.Length == 0 ? "—" : _buffer;
        _hint.Text = _buffer.Length == 0
            ? _tx.CodeHint
            : (_preview(_buffer) ?? _tx.CodeHint);
    }

    internal string Buffer => _buffer;
}
