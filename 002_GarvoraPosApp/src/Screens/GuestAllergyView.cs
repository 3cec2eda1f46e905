/*
 * Edits one guest's allergy value, which is a set of allergen codes plus a short kitchen note. The
 * constructor normalizes the incoming value and seeds the chip selection and note box from it.
 * Each chip click or keystroke calls Refresh, which rebuilds every chip, updates the counter and
 * enables Save only when the normalized draft differs from the normalized initial value. Save
 * hands the normalized draft to the callback, Clear hands null, and Cancel only closes the popup.
 */
using System;
using System.Linq;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Core.Orders;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Host;

namespace Garvora.Pos.App.Screens;

/// <summary>THIS GUEST'S allergen POPUP: allergen chips and a kitchen note form one payload. An existing entry can be removed with the popup's own Clear button.
/// Save is enabled only when the draft differs from the initial value; Enter saves a non-empty draft that differs from it.</summary>
internal sealed class GuestAllergyView : UserControl, IPosSheet
{
    private readonly GuestAllergy? _initial;
    private readonly string _locale;
    private readonly Action<GuestAllergy?> _save;
    private readonly TextBox _note;
    private readonly Button _ok;
    private global::System.Collections.Generic.IReadOnlyList<string> _codes;
    private readonly WrapPanel _chips = new();
    private readonly TextBlock _counter = Ux.Caption("");

    public GuestAllergyView(GuestAllergy? value, string locale, Action<GuestAllergy?> save, Action close)
    {
        // Normalizing the initial value here means the Same checks later compare it against drafts
        // that went through the same Normalize call.
        _initial = GuestAllergies.Normalize(value);
        _locale = locale;
        _save = save;
        // _codes is the only record of the chip selection; each toggle replaces the list with the
        // one Toggle returns.
        _codes = _initial?.Codes ?? [];

        _note = new TextBox { Text = _initial?.Note ?? "", AcceptsReturn = false, TextWrapping = TextWrapping.Wrap, MinHeight = 56, Padding = new(8, 6), MaxLength = 120 };
        AutomationProperties.SetAutomationId(_note, "pos-guest-allergy-note");
        AutomationProperties.SetName(_note, PosAppStrings.PosTakingGuestAllergyNote);
        ToolTip.SetTip(_note, PosAppStrings.PosTakingGuestAllergyNotePlaceholder);
        // Every keystroke reruns Refresh, so the counter and the Save button's enabled state track
        // the typed text.
        _note.TextChanged += (_, _) => Refresh();

        var hint = Ux.Muted(PosAppStrings.PosTakingGuestAllergyHint);
        AutomationProperties.SetAutomationId(_chips, "pos-guest-allergy-codes");
        var body = Ux.Column(8, hint, Ux.Section(PosAppStrings.PosTakingGuestAllergyAllergens), _chips,
            Ux.Labeled(PosAppStrings.PosTakingGuestAllergyNote, _note), _counter);

        // Save is created disabled, and the Refresh call at the end of the constructor then sets
        // its real state.
        _ok = Ux.Button(PosAppStrings.PosTakingGuestAllergySave, Ux.Id("pos-guest-allergy-save"), Save, ButtonKind.Primary, false);
        var cancel = Ux.Button(PosAppStrings.PosTakingGuestAllergyCancel, Ux.Id("pos-guest-allergy-cancel"), close);
        var actions = new System.Collections.Generic.List<Control>();
        // Clear is added only when an initial value exists, and it passes null to the save
        // callback.
        if (_initial is not null) actions.Add(Ux.Button(PosAppStrings.PosTakingGuestAllergyClear, Ux.Id("pos-guest-allergy-clear"), () => _save(null), ButtonKind.Danger));
        actions.Add(cancel);
        actions.Add(_ok);
        Content = PosSheet.Frame("⚠ " + PosAppStrings.PosTakingGuestAllergyTitle, body, close, content: "pos-guest-allergy-modal",
            actions: PosSheet.Actions(actions.ToArray()));
        Refresh();
    }

    // Enter saves only a non-empty draft that differs from the initial value; otherwise it does nothing.
    public bool OnEnter()
    {
        var d = Draft();
        if (d is not null && !GuestAllergies.Same(d, _initial)) Save();
        // Enter is reported as handled even when nothing was saved.
        return true;
    }

    /// <summary>
    /// The draft combines the current chip selection with the box text, with null text read as "".
    /// </summary>
    private GuestAllergy? Draft() => GuestAllergies.Normalize(new GuestAllergy(_codes, _note.Text ?? ""));
    private void Save() => _save(Draft());

    private void Refresh()
    {
        // All chips are rebuilt on every call, in the order of GuestAllergies.Codes rather than
        // the order in which they were selected.
        _chips.Children.Clear();
        foreach (var code in GuestAllergies.Codes)
        {
            var chip = Ux.Chip($"{Allergens.EmojiOf(code)} {TakingGuestAllergy.NameOf(code, _locale)}", _codes.Contains(code),
                Ux.Id($"pos-guest-allergy-code-{code}"), () => { _codes = GuestAllergies.Toggle(_codes, code); Refresh(); });
            chip.MinHeight = 48;
            _chips.Children.Add(chip);
        }
        // The counter counts raw note characters against the box's 120 limit, so typing "no nuts"
        // shows "7/120".
        _counter.Text = $"{(_note.Text ?? "").Length}/120";
        _ok.IsEnabled = !GuestAllergies.Same(Draft(), _initial);
    }
}
