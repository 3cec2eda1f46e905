using System;
using System.Collections.Generic;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Orders.Hall;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Scan;
using Garvora.Scan;
using Garvora.Scan.Hid;

namespace Garvora.Pos.App.Screens;

/// <summary>The item-code keypad: digit keys, <c>⌫</c> and <c>✓</c> on a three-column grid, with a
/// preview of the catalog item the typed code resolves to. It is not modal: each submit is handed to
/// the page, and the keypad stays open for the next code. Physical keyboard digits go through the
/// same append path as the keys, and a scanner read (<c>IHidDirectInput</c>) is submitted directly.
/// </summary>
public sealed class PosCodeEntryView : UserControl, IPosSheet, IHidDirectInput
{
    private readonly Dictionary<string, CdnMenuItem> _codes;
    private readonly Action<string> _submit;
    private readonly TextBlock _value = Ux.Text("—", "Garvora.Text.Headline", null, false, true);
    private readonly TextBlock _preview = Ux.Text(" ", "Garvora.Text.Caption", null, false, true);
    /// <summary>
    /// Backspace and submit, which are enabled only while the entry holds at least one digit.
    /// </summary>
    private readonly List<Button> _needValue = new();
    private string _text = "";

    /// <summary><paramref name="categories"/>: the catalog whose item codes the keypad resolves.
    /// <paramref name="close"/>: the page's close. <paramref name="submit"/>: add one portion of
    /// the code.</summary>
    public PosCodeEntryView(IEnumerable<CdnCategory> categories, Action close, Action<string> submit)
    {
        // The code map is built once, here, so the preview only resolves codes from the catalog
        // passed in at construction.
        _codes = PosItemCode.CodeMap(categories);
        _submit = submit;
        Focusable = true;

        var column = new StackPanel();
        var hint = Ux.Caption(PosAppStrings.ServiceCodeEntryHint);
        hint.TextAlignment = Avalonia.Media.TextAlignment.Center;
        hint.Margin = new Avalonia.Thickness(0, 0, 0, 12);
        column.Children.Add(hint);
        // The typed code is a value, the item it resolves to a caption.
        var entry = Ux.Group("pos-code-entry-value", _value, PosAppStrings.ServiceCodeEntryTitle);
        entry.HorizontalAlignment = HorizontalAlignment.Center;
        column.Children.Add(entry);
        var preview = Ux.Group("pos-code-entry-preview", _preview);
        preview.HorizontalAlignment = HorizontalAlignment.Center;
        preview.Margin = new Avalonia.Thickness(0, 0, 0, 8);
        column.Children.Add(preview);

        // Digits 1–9 on three rows, then ⌫, 0 and ✓ on the last row.
        var keypad = new Avalonia.Controls.Primitives.UniformGrid { Columns = 3 };
        // Each foreach iteration has its own digit variable, so each key's lambda appends its own
        // digit rather than the last one.
        foreach (var digit in "123456789")
        {
            keypad.Children.Add(Key(digit.ToString(), () => Append(digit)));
        }

        var backspace = Key("⌫", Backspace, testId: "pos-code-entry-back");
        _needValue.Add(backspace);
        keypad.Children.Add(backspace);
        keypad.Children.Add(Key("0", () => Append('0')));
        var submitKey = Key("✓", Submit, ButtonKind.Primary, "pos-code-entry-submit");
        _needValue.Add(submitKey);
        keypad.Children.Add(submitKey);
        column.Children.Add(keypad);
        Content = PosSheet.Frame(PosAppStrings.ServiceCodeEntryTitle, column,
            close, "pos-code-entry");

        // Typed characters arrive as TextInput, so that is the sole digit path; raw keys cover
        // Backspace and Enter. Both tunnel, so a focused control never steals them.
        AddHandler(InputElement.TextInputEvent, (_, e) =>
        {
            foreach (var c in e.Text ?? "")
            {
                Append(c);
            }

            // All text input is marked handled, including rejected characters, so none of it
            // reaches a control behind the sheet.
            e.Handled = true;
        }, RoutingStrategies.Tunnel);
        // Enter with a modifier, or on an empty entry, is left unhandled and keeps routing.
        AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Back)
            {
                Backspace();
                e.Handled = true;
            }
            else if (e.Key == Avalonia.Input.Key.Enter && e.KeyModifiers == KeyModifiers.None && _text.Length > 0)
            {
                Submit();
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
        // Take the keyboard while open, so typed digits don't land in a control behind the sheet.
        Loaded += (_, _) => Focus();
        Refresh();
    }

    /// <summary>Enter submits the typed code; the sheet always takes the press.</summary>
    public bool OnEnter()
    {
        Submit();
        return true;
    }

    /// <summary>A scanner read: every nonempty code is submitted directly, never typed into the
    /// entry. The read is always taken.</summary>
    public bool OnHidScan(ScanEvent scan)
    {
        var value = PosScanInput.CodeOf(scan);
        // An empty read is consumed but submits nothing and leaves the entry as it was.
        if (value.Length == 0)
        {
            return true;
        }

        // Show the code if it fits the entry's cap, otherwise clear the entry, and offer it.
        _text = value.Length <= 13 ? value : "";
        Refresh();
        // The full read is submitted even when it was too long to show. For example, a
        // 14-character read clears the entry but is still offered whole.
        _submit(value);
        return true;
    }

    private void Append(char c)
    {
        // Only ASCII digits are kept, up to 13. Typing "12a3" gives "123", and digits past the
        // thirteenth are dropped without notice.
        if (c is < '0' or > '9' || _text.Length >= 13)
        {
            return;
        }

        _text += c;
        Refresh();
    }

    private void Backspace()
    {
        if (_text.Length == 0)
        {
            return;
        }

        // Drops the last character. The entry is never empty at this point because of the guard
        // above.
        _text = _text[..^1];
        Refresh();
    }

    private void Submit()
    {
        if (_text.Length > 0)
        {
            // Submitting does not clear the entry, so the code stays shown until it is backspaced
            // or replaced by a scan.
            _submit(_text);
        }
    }

    private void Refresh()
    {
        _value.Text = _text.Length == 0 ? "—" : _text;
        // Only an exact code match shows a name. A partial code or an empty entry shows a single
        // space.
        _preview.Text = _codes.GetValueOrDefault(_text)?.Name ?? " ";
        foreach (var button in _needValue)
        {
            button.IsEnabled = _text.Length > 0;
        }
    }

    /// <summary>A keypad key. Normal keys take the keypad tone; the primary submit key keeps its
    /// filled face, gets the keypad size and does not take focus.</summary>
    private static Button Key(string label, Action onClick, ButtonKind kind = ButtonKind.Normal, string? testId = null)
    {
        var button = Ux.Button(label, Ux.Id(testId ?? "pos-code-key-" + label), onClick, kind, true);
        if (kind == ButtonKind.Normal)
        {
            return ScreenTone.Key(button);
        }

        // The primary key skips ScreenTone.Key, so the keypad size and margin are set here by
        // hand.
        button.Res(Layoutable.MinHeightProperty, "Pos.Size.Key");
        button.Margin = new Avalonia.Thickness(4);
        button.Focusable = false;
        return button;
    }
}
