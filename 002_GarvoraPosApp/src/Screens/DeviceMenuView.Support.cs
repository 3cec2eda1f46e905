/*
 * Gives the menu its row builders and the guard that protects the one unsaved edit, the typed
 * screen diagonal. It also builds the screen settings: the design-mode entry, touch detection, the
 * size class and the manual diagonal. Every menu item and the sheet's close path pass through
 * Leave, which asks LeaveAllowedAsync before closing and only then runs the action. The diagonal
 * draft lives in _diagDraft across renders, and SaveDiag clears it once the register has stored
 * the value. Section toggles and OpenSections change the expander flags and re-render, using the
 * focus and scroll requests that Render consumes.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Pos.App.Design.Shell;
using Garvora.Pos.Design.Session;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Data;
using Garvora.Pos.Icons;
using Garvora.Pos.Taking;
using Garvora.UI.Controls;
using Garvora.UI.Strings;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// The device menu's rows, leaving guard and screen settings: menu items, section toggles,
/// the touch screen, the screen size and the manual diagonal.
/// </summary>
public sealed partial class DeviceMenuView
{
    /// <summary>Whether the typed diagonal differs from the saved one.</summary>
    private bool DiagDirty => _diagDraft is { } now && now.Trim() != SavedDiagText;

    /// <summary>
    /// Proceed past the panel — or refuse, when an admin's edit in it is unsaved.
    /// </summary>
    private async Task<bool> LeaveAllowedAsync()
    {
        // No draft, or a draft equal to the saved text once trimmed, lets the caller proceed
        // without asking.
        if (!DiagDirty) return true;
        // The dialog shows the typed value. The primary answer drops it, and the secondary answer
        // keeps the admin in the panel.
        var drop = await GarvoraDialogs.ShowAsync(this,
            new GarvoraDialog
            {
                Title = PosAppStrings.PrintDocsDiscardTitle,
                Content = GarvoraDialogs.Message(
                    PosAppStrings.WinScreenDiagLabel + ": " + _diagDraft!.Trim()),
                PrimaryText = PosAppStrings.PrintDocsDiscardDrop,
                SecondaryText = PosAppStrings.PrintDocsDiscardKeep,
                IsDestructive = true,
                PrimaryTestId = Ux.Id("pos-menu-unsaved-drop"),
                SecondaryTestId = Ux.Id("pos-menu-unsaved-keep"),
            }.TestId(Ux.Id("pos-menu-unsaved-ask")));
        // Dropping clears the draft, so later checks and back presses pass without asking again.
        if (drop) _diagDraft = null;
        return drop;
    }

    /// <summary>Closes the panel, but only once unsaved edits are accounted for.</summary>
    private async void Leave(Action then)
    {
        // Cancelling at the question leaves the menu open and skips the action. On success the
        // menu closes first and the action runs after.
        if (!await LeaveAllowedAsync()) return;
        Close();
        then();
    }

    /// <summary>
    /// Used by the sheet's close button and the back key, so both still ask about an unsaved
    /// diagonal.
    /// </summary>
    private void Dismiss() => Leave(() => { });

    /// <inheritdoc/>
    public bool OnBack()
    {
        // With nothing unsaved, back is left to the caller. With an unsaved draft the menu takes
        // the back press and asks, and returns true even if the admin keeps editing.
        if (!DiagDirty) return false;
        Dismiss();
        return true;
    }

    /// <inheritdoc/>
    public bool CanDismiss => !DiagDirty;
    /// <summary>
    /// The texts object is built on each access from the session's current text source.
    /// </summary>
    private PosPrintDocsTexts PrintDocsTexts => new(_shell.Session.Text);

    /// <summary>
    /// A row that closes the menu through Leave and then runs its action. Normal kind makes a list
    /// row with a 2-unit gap; other kinds make a button with an 8-unit gap.
    /// </summary>
    private ContentControl Item(string label, string? testId, Action run, ButtonKind kind = ButtonKind.Normal, PosIconName? icon = null)
    {
        Action go = () => Leave(run);
        var b = kind == ButtonKind.Normal
            ? Ux.ListItem(label, testId, go, false) : Ux.Button(label, testId, go, kind);
        // When an icon is given, it is added to the same button, and the button is returned.
        if (icon is { } glyph) PosActionIcon.With(b, glyph);
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        b.HorizontalContentAlignment = HorizontalAlignment.Left;
        b.Margin = new(0, 0, 0, kind == ButtonKind.Normal ? 2 : 8);
        return b;
    }

    /// <summary>
    /// An <see cref="Item"/> with a question asked first: «Yes» runs and closes, «No»
    /// (or dismissal) leaves the menu be.
    /// </summary>
    private ContentControl AskedItem(string label, string? testId, Func<Task<bool>> ask, Action run, ButtonKind kind = ButtonKind.Normal)
    {
        // The question comes before the unsaved-edit check. A "no" leaves the menu and its draft
        // as they are.
        async void go()
        {
            if (await ask()) Leave(run);
        }
        var button = kind == ButtonKind.Normal
            ? Ux.ListItem(label, testId, go, false) : Ux.Button(label, testId, go, kind);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.Margin = new(0, 0, 0, kind == ButtonKind.Normal ? 2 : 8);
        return button;
    }

    /// <summary>
    /// The open flag is the state at build time, so it still holds the old value when the click
    /// runs.
    /// </summary>
    private ContentControl SectionToggle(string label, string testId, bool open, Action toggle)
    {
        // The toggle keeps focus after the re-render, and an opened section is scrolled to.
        var button = Ux.ListItem((open ? "▾ " : "▸ ") + label, Ux.Id(testId), () =>
        {
            // The steps run in order: flip the state, then ask for focus on this toggle, then ask
            // for a scroll when the section was closed, then re-render. For example, tapping a
            // closed section opens it and scrolls it to the top. Tapping an open one only keeps
            // focus.
            toggle();
            _focusAfterRender = testId;
            if (!open) _scrollToAfterRender = testId;
            Render();
        }, open);
        // The accessible name is the bare label, without the arrow glyph shown on screen.
        AutomationProperties.SetName(button, label);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.Margin = new(0, 8, 0, 4);
        return button;
    }

    internal void OpenSections(bool more = true, bool settings = true)
    {
        // OR-assignment opens the requested sections and never closes one already open. For
        // example, (false, true) leaves "more" as it is.
        _moreOpen |= more;
        _settingsOpen |= settings;
        Render();
    }

    private void ScreenSection(PosSession s)
    {
        var design = _shell.Design;
        // The design-mode entry stays visible even when blocked. The hint below explains why it
        // cannot be used.
        _col.Children.Add(Item(PosAppStrings.DesignModeEntryTitle, Ux.Id("pos-menu-configure-screen"),
            () => design.OpenEntry(PosDesignVia.Menu), icon: PosIconName.Layout));
        // The reason the screen cannot be configured now — a hint, not just an absence.
        var blocked = design.BlockedReason()
            ?? design.PendingNote()
            ?? (design.CanDesign() ? null : PosAppStrings.DesignModeEntryManagerOnly);
        if (blocked is not null)
        {
            var hint = Ux.Caption(blocked);
            hint.TextWrapping = TextWrapping.Wrap;
            // The negative top margin pulls the hint up under the entry it explains.
            hint.Margin = new(0, -4, 0, 8);
            _col.Children.Add(hint);
        }

        var touchTitle = Ux.Section(PosAppStrings.WinTouchScreenTitle);
        // The touch title serves as the "dmScreen" jump target.
        _jumpTargets["dmScreen"] = touchTitle;
        _col.Children.Add(touchTitle);
        // A null pref means automatic detection and lights the Auto chip. true or false lights Yes
        // or No.
        var manual = s.Prefs.TouchScreen;
        _col.Children.Add(Segmented(Ux.Id("pos-touch-screen-toggle"), PosAppStrings.WinTouchScreenTitle,
        [
            (PosAppStrings.WinTouchAuto, manual is null, () => SetTouch(s, null)),
            (UiStrings.Yes, manual == true, () => SetTouch(s, true)),
            (UiStrings.No, manual == false, () => SetTouch(s, false)),
        ]));
        // The hint names what the hardware check finds, so the admin can compare it with the
        // chosen setting.
        var touchHint = Ux.Caption(PosAppStrings.WinTouchHint(
            PosDeviceClass.HasTouch() ? PosAppStrings.WinTouchStateTouch : PosAppStrings.WinTouchStateDesktop));
        touchHint.TextWrapping = TextWrapping.Wrap;
        _col.Children.Add(touchHint);
        ScreenSizeSection(s);
    }

    /// <summary>The screen's size class: measured, chosen, or set by a manual diagonal.</summary>
    private void ScreenSizeSection(PosSession s)
    {
        _col.Children.Add(Ux.Section(PosAppStrings.WinScreenSizeTitle));
        _col.Children.Add(Ux.Caption(PosScreenSizeTexts.Status(s.ScreenSize)).TestId("pos-screen-size-status"));
        ScreenDiagField(s);
        // A missing class is shown as the "auto" choice. SetScreenSize maps "auto" back to null.
        var choice = s.Prefs.ScreenSizeClass ?? "auto";
        _col.Children.Add(Segmented(Ux.Id("pos-screen-size-choice"), PosAppStrings.WinScreenSizeTitle,
            [.. PosScreenSizeClass.Choices.Select(id => (PosScreenSizeTexts.Choice(id), id == choice, (Action)(() =>
                SetScreenSize(s, id))))]));
        // A measured size that conflicts with the chosen class is pointed out.
        if (!s.ScreenSize.ManualDiagonal
            && PosScreenSizeTexts.Conflict(s.ScreenPassportDiagIn, s.Prefs.ScreenSizeClass) is {} conflict)
        {
            var hint = Ux.Caption(conflict);
            hint.TextWrapping = TextWrapping.Wrap;
            _col.Children.Add(hint.TestId("pos-screen-size-conflict"));
        }
    }

    /// <summary>
    /// A manual diagonal, for the day the hardware reports a wrong size. Typed or picked
    /// from the common sizes, then saved.
    /// </summary>
    private void ScreenDiagField(PosSession s)
    {
        // The box shows the draft when there is one, and the saved value otherwise, so a typed
        // value survives re-renders caused by other settings.
        var manual = s.ScreenManualDiag;
        var label = Ux.Caption(PosAppStrings.WinScreenDiagLabel);
        var source = Ux.Caption(PosScreenSizeTexts.DiagSource(s.ScreenSize))
            .TestId("pos-screen-diag-source");
        var box = Ux.Input(Ux.Id("pos-screen-diag-input"), PosAppStrings.WinScreenDiagLabel,
            _diagDraft ?? SavedDiagText, false, true, 5);
        box.PlaceholderText = PosAppStrings.WinScreenDiagPlaceholder;
        box.Width = 140;
        box.HorizontalAlignment = HorizontalAlignment.Left;
        var error = Ux.Caption("");
        error.TextWrapping = TextWrapping.Wrap;
        error.IsVisible = false;
        AutomationProperties.SetAutomationId(error, "pos-screen-diag-error");
        var actions = new WrapPanel { Margin = new(0, 6, 0, 0) };
        var save = Ux.Button(PosAppStrings.WinScreenDiagSave, Ux.Id("pos-screen-diag-save"), () =>
        {
            // Text that does not parse sets nothing and shows the allowed range, using the minimum
            // and maximum formatted the same way as the presets.
            if (PosScreenDiag.Parse(box.Text) is { } inches)
            {
                SaveDiag(s, error, inches);
                return;
            }
            error.Text = PosAppStrings.WinScreenDiagInvalid(PosScreenDiag.Format(PosScreenDiag.Min), PosScreenDiag.Format(PosScreenDiag.Max));
            error.IsVisible = true;
        }, ButtonKind.Primary, DiagDirty);
        // Each keystroke stores the draft and refreshes Save. There is no re-render, so the box
        // keeps focus and caret.
        box.TextChanged += (_, _) =>
        {
            _diagDraft = box.Text ?? "";
            save.IsEnabled = DiagDirty;
        };
        actions.Children.Add(Act(save));
        // Clear is enabled only when a manual diagonal is saved. It saves null through the same
        // path as Save.
        actions.Children.Add(Act(Ux.Button(PosAppStrings.WinScreenDiagClear, Ux.Id("pos-screen-diag-reset"),
            () => SaveDiag(s, error, null), ButtonKind.Normal, manual is not null)));

        // The common sizes as one-touch fills; each only fills the box, saving is still a press.
        var common = new WrapPanel();
        // A preset only sets the box text. TextChanged then records it as a draft, and Save
        // becomes enabled if it differs from the saved value.
        foreach (var preset in PosScreenDiag.Common)
        {
            var text = PosScreenDiag.Format(preset);
            common.Children.Add(Act(Ux.Button($"{text}″", null, () => box.Text = text)));
        }

        var hint = Ux.Caption(PosAppStrings.WinScreenDiagHint);
        hint.TextWrapping = TextWrapping.Wrap;
        _col.Children.Add(Ux.Group("pos-screen-diag", Ux.Column(4, label, source, box, common, actions, error, hint),
            PosAppStrings.WinScreenDiagLabel));
    }

    /// <summary>
    /// The error is hidden before the await. Only Saved and Failed change the panel; any other
    /// result leaves it as it is.
    /// </summary>
    private async void SaveDiag(PosSession s, TextBlock error, double? inches)
    {
        error.IsVisible = false;
        var register = _shell.Models.Register;
        switch (await register.SetScreenDiagAsync(inches))
        {
            case PosRegisterModel.ScreenDiagResult.Saved:
                // The draft is cleared before the session takes the register's stored value, so
                // the re-render shows the saved text instead of the old draft.
                _diagDraft = null;
                s.SetScreenManualDiag(register.ScreenDiag);
                Render();
                break;
            // On failure the draft stays, so the typed value is still in the box for another try.
            case PosRegisterModel.ScreenDiagResult.Failed:
                error.Text = PosAppStrings.WinScreenDiagFailed;
                error.IsVisible = true;
                break;
        }
    }

    private void SetScreenSize(PosSession s, string id)
    {
        // "auto" is stored as null, meaning the measured size class.
        s.SetScreenSizeClass(id == "auto" ? null : id);
        Render();
    }
}
