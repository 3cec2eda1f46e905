using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Host;
using Garvora.Orders.Taking;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// Line notes as a sheet — the control's <c>LineNoteView</c> (<c>Waiter/Line/LineNoteView.xml</c>,
/// xamls.md §4.4): quick chips plus free text, composed through
/// <see cref="LineNoteDraft"/> — the WPF chip composition (<c>OrderTakingView.ApplyNote</c>),
/// presets first then free, because the server prints the string verbatim. Check the
/// current notes, tick a few, type the rest, save; empty clears.
/// Untestable by controller (§14.3): <c>OpenLineNoteSheet</c>.
/// </summary>
internal sealed class LineNoteView : UserControl, IPosSheet
{
    private readonly Action<string?> _apply;
    private readonly TextBox _free;
    private LineNoteDraft _draft;

    // Common preparation notes offered as chips (§4.5.5).
    private readonly string[] _presets =
    [
        PosAppStrings.PosTakingNotePresetNoOnion,
        PosAppStrings.PosTakingNotePresetNoGarlic,
        PosAppStrings.PosTakingNotePresetSpicier,
        PosAppStrings.PosTakingNotePresetNotSpicy,
        PosAppStrings.PosTakingNotePresetSauceAside,
        PosAppStrings.PosTakingNotePresetTakeaway,
    ];

    // Its children are rebuilt on every refresh.
    private readonly WrapPanel _chips = new();
    private readonly TextBlock _counter = Ux.Caption("");

    public LineNoteView(
        TicketLine line,
        Action<string?> apply, // null clears; the caller saves and closes
        Action close)
    {
        _apply = apply;
        // The existing note is split into ticked presets and the free remainder, so reopening
        // shows chips and text as saved.
        _draft = LineNoteDraft.Parse(line.Note, _presets);

        _free = new TextBox
        {
            Text = _draft.Free,
            AcceptsReturn = false,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            MinHeight = 56,
            Padding = new Avalonia.Thickness(8, 6, 8, 6),

            // The control textbox is 140 chars with a counter: the live counter stays "N/140" text.
            MaxLength = 140,
        };

        Avalonia.Automation.AutomationProperties.SetAutomationId(_free, "pos-line-note-text");
        Avalonia.Automation.AutomationProperties.SetName(_free, PosAppStrings.PosTakingLineNoteHint);
        ToolTip.SetTip(_free, PosAppStrings.PosTakingLineNoteHint);

        // Each keystroke updates the draft, then the chips and the counter.
        _free.TextChanged += (_, _) =>
        {
            // A null Text counts as empty. The draft is replaced, not mutated.
            _draft = _draft with { Free = _free.Text ?? "" };
            Refresh();
        };

        var body = Ux.Column(8,
            Ux.Muted(line.Name),
            _chips,
            Ux.Labeled(PosAppStrings.PosTakingLineNoteHint, _free),
            _counter);

        Button clear = Ux.Button(PosAppStrings.PosTakingLineNoteClear,
            Ux.Id("pos-line-note-clear"), () => _apply(null));

        Button apply = Ux.Button(PosAppStrings.PosTakingLineNoteApply,
            Ux.Id("pos-line-note-apply"), Apply, ButtonKind.Primary, enabled: true);

        Content = PosSheet.Frame(PosAppStrings.PosTakingLineNoteTitle, body, close,
            testId: "pos-line-note-sheet", actions: PosSheet.Actions(clear, apply));

        // Focus the note text once the sheet is shown.
        Loaded += (_, _) => _free.Focus();

        // This first refresh builds the chips and counter before any keystroke.
        Refresh();
    }

    /// <summary>Enter applies the note (garvora-pos.md §4.5.8 — sheets own Enter). The sheet's body
    /// holds exactly one single-line entry, so Enter never steps on typing.</summary>
    public bool OnEnter()
    {
        Apply();
        return true;
    }

    private void Apply()
    {
        string composed = _draft.Compose(_presets);
        // An empty composition becomes null, the same as Clear.
        _apply(composed.Length > 0 ? composed : null);
    }

    /// <summary>Chips are rebuilt wholesale, then the counter shows the composed length.</summary>
    private void Refresh()
    {
        // Each refresh replaces every chip, including the one just clicked, so chip state always
        // follows _draft.Selected.
        _chips.Children.Clear();

        foreach (string preset in _presets)
        {
            // The test id embeds the preset's display string, so it follows the strings' language.
            ToggleButton tag = Ux.Chip(preset, _draft.Selected.Contains(preset),
                Ux.Id("pos-note-preset-" + preset), () =>
                {
                    _draft = _draft.Toggle(preset);
                    Refresh();
                });

            // A 48 px minimum keeps chips large enough to tap.
            tag.MinHeight = 48;
            _chips.Children.Add(tag);
        }

        // MaxLength caps only the free text. The counter counts the composed note, so with chips
        // ticked it can read past 140.
        _counter.Text = string.Create(CultureInfo.InvariantCulture, $"{_draft.Compose(_presets).Length}/140");
    }
}
