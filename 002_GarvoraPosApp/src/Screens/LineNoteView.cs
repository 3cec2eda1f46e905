/*
 * Edits the kitchen note of one ticket line as a set of preset chips plus typed free text. Parse
 * splits the existing note into a preset selection and a free remainder, held together in an
 * immutable draft that is replaced on each change. Chip toggles and keystrokes swap in a new draft
 * and call Refresh, which rebuilds the chips and the counter. Apply composes the draft and hands
 * the result to the callback, passing null when the composed text is empty, and Clear hands null
 * directly.
 */
using System;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Orders.Taking;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Host;

namespace Garvora.Pos.App.Screens;

/// <summary>The LINE-NOTE popup: preset chips for common kitchen notes, then a typed remainder in its own field, with a length counter. Enter applies,
/// Clear removes the note.</summary>
internal sealed class LineNoteView : UserControl, IPosSheet
{
    private readonly Action<string?> _apply;
    private readonly TextBox _free;
    private LineNoteDraft _draft;
    private readonly string[] _presets =
    [
        PosAppStrings.PosTakingNotePresetNoOnion, PosAppStrings.PosTakingNotePresetNoGarlic, PosAppStrings.PosTakingNotePresetSpicier,
        PosAppStrings.PosTakingNotePresetNotSpicy, PosAppStrings.PosTakingNotePresetSauceAside, PosAppStrings.PosTakingNotePresetTakeaway,
    ];
    private readonly WrapPanel _chips = new();
    private readonly TextBlock _counter = Ux.Caption("");

    public LineNoteView(TicketLine line, Action<string?> apply, Action close)
    {
        _apply = apply;
        // Parse and Compose both receive the same preset array, so the split here matches the text
        // that Apply later rebuilds.
        _draft = LineNoteDraft.Parse(line.Note, _presets);

        // MaxLength limits only the typed part, while the counter measures the composed note,
        // preset text included.
        _free = new TextBox { Text = _draft.Free, AcceptsReturn = false, TextWrapping = TextWrapping.Wrap, MinHeight = 56, Padding = new(8, 6), MaxLength = 140 };
        AutomationProperties.SetAutomationId(_free, "pos-line-note-text");
        AutomationProperties.SetName(_free, PosAppStrings.PosTakingLineNoteHint);
        ToolTip.SetTip(_free, PosAppStrings.PosTakingLineNoteHint);
        // Only Free is replaced here, so the preset selection survives typing.
        _free.TextChanged += (_, _) => { _draft = _draft with { Free = _free.Text ?? "" }; Refresh(); };

        var item = Ux.Muted(line.Name);
        var body = Ux.Column(8, item, _chips, Ux.Labeled(PosAppStrings.PosTakingLineNoteHint, _free), _counter);
        var clear = Ux.Button(PosAppStrings.PosTakingLineNoteClear, Ux.Id("pos-line-note-clear"), () => _apply(null));
        var save = Ux.Button(PosAppStrings.PosTakingLineNoteApply, Ux.Id("pos-line-note-apply"), Apply, ButtonKind.Primary);
        Content = PosSheet.Frame(PosAppStrings.PosTakingLineNoteTitle, body, close, content: "pos-line-note-sheet", actions: PosSheet.Actions(clear, save));
        // Focus is requested once the control is loaded, so typing can begin as soon as the popup
        // opens.
        Loaded += (_, _) => _free.Focus();
        Refresh();
    }

    // Enter does the same as the apply button.
    public bool OnEnter()
    {
        Apply();
        return true;
    }

    private void Apply()
    {
        var text = _draft.Compose(_presets);
        // An empty composition becomes null, which has the same effect as pressing Clear.
        _apply(text.Length > 0 ? text : null);
    }

    private void Refresh()
    {
        _chips.Children.Clear();
        foreach (var preset in _presets)
        {
            // Each chip's automation id is built from the preset's display text.
            var chip = Ux.Chip(preset, _draft.Selected.Contains(preset), Ux.Id($"pos-note-preset-{preset}"), () => { _draft = _draft.Toggle(preset); Refresh(); });
            chip.MinHeight = 48;
            _chips.Children.Add(chip);
        }
        _counter.Text = $"{_draft.Compose(_presets).Length}/140";
    }
}
