/*
 * Builds the modal sheets of the design-mode save flow: picking where to save, reporting a save
 * outcome, settling a conflict, making room at the stored-target limit, a plain confirm, and
 * taking another screen's saved appearance. Each static factory builds its body from the small
 * builders here and hands it to the private constructor, which frames it, names it for automation
 * and sets opening focus. Factories declare `sheet` as null first and assign it last, because
 * their button lambdas capture it and only run once the sheet exists. Each callback passed in runs
 * only after `shell.Close(sheet)`.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Icons;
using Garvora.Pos.App.Screens;
using Garvora.Pos.App.Strings;

namespace Garvora.Pos.App.Design.Save;

/// <summary>
/// Built only through the static factories, since the constructor is private; the shell asks it for
/// the Enter behaviour through OnEnter.
/// </summary>
public sealed class PosDesignSaveSheet : UserControl, IPosSheet
{
    /// <summary>
    /// The shell that shows this sheet; Close hands the sheet back to it.
    /// </summary>
    private readonly PosShell _shell;
    /// <summary>
    /// Null when the sheet has no Enter action, in which case OnEnter reports false.
    /// </summary>
    private readonly Action _onEnter;
    private PosDesignSaveSheet(PosShell shell, string title, Control body, string testId,
        Action onEnter = null, Control footer = null, Control focus = null)
    {
        _shell = shell;
        _onEnter = onEnter;
        // The frame gets the instance Close as its own close handler, so the frame's dismiss goes
        // through the shell like every other close.
        Content = PosSheet.Frame(title, body, Close, testId, footer);
        AutomationProperties.SetName(this, title);
        // The given control receives focus when the sheet opens; with no focus control, nothing is
        // focused here.
        if (focus != null) PosDesignSheetKit.FocusOnOpen(this, focus);
    }

    private void Close() => _shell.Close(this);
    /// <summary>
    /// Returns true only when an Enter action exists and has run; false leaves Enter to the caller.
    /// </summary>
    public bool OnEnter()
    {
        if (_onEnter == null) return false;
        _onEnter();
        return true;
    }

    /// <summary>
    /// A radio-style option row whose selection shows in the text as "●" or "○"; primary wins over
    /// selected for the button kind, so primary true and selected true still gives Primary, while
    /// selected alone gives Active.
    /// </summary>
    private static Control Choice(string label, string hint, string testId, PosIconName icon,
        Action run, bool primary = false, bool selected = false, bool enabled = true)
    {
        Button b = Ux.Button((selected ? "● " : "○ ") + label, Ux.Id(testId), run,
            primary ? ButtonKind.Primary : selected ? ButtonKind.Active : ButtonKind.Normal, enabled);
        b.Icon(icon);
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        b.HorizontalContentAlignment = HorizontalAlignment.Left;
        b.Res(Layoutable.MinHeightProperty, "Pos.Size.Target");
        AutomationProperties.SetName(b, label);
        // Item status is "selected" or the empty string, so assistive tools can tell the chosen
        // option apart.
        AutomationProperties.SetItemStatus(b, selected ? "selected" : "");
        // With no hint the button carries the 10-unit gap; with a hint the button keeps 2 and the
        // caption below takes the 10.
        b.Margin = new Thickness(0, 0, 0, hint == null ? 10 : 2);
        if (hint == null) return b;
        AutomationProperties.SetHelpText(b, hint);
        TextBlock h = Ux.Caption(hint);
        h.TextWrapping = TextWrapping.Wrap;
        h.Margin = new Thickness(4, 0, 0, 10);
        return Ux.Column(0, b, h);
    }

    /// <summary>
    /// A footer button sized to the standard touch target.
    /// </summary>
    private static Button Action(string label, string testId, Action run,
        ButtonKind kind = ButtonKind.Normal, bool enabled = true)
    {
        Button b = Ux.Button(label, Ux.Id(testId), run, kind, enabled);
        b.Res(Layoutable.MinHeightProperty, "Pos.Size.Target");
        return b;
    }

    private static Control Footer(params Control[] buttons) => PosDesignSheetKit.Footer(buttons);

    /// <summary>
    /// Always enabled and sized from "Pos.Size.Critical" rather than the standard target height.
    /// </summary>
    private static Button Danger(string label, string testId, Action run)
    {
        Button b = Ux.Button(label, Ux.Id(testId), run, ButtonKind.Danger, true);
        b.Res(Layoutable.MinHeightProperty, "Pos.Size.Critical");
        return b;
    }

    /// <summary>
    /// Null children are skipped, so callers can pass optional parts inline, for example Confirm
    /// with no text gets an empty panel.
    /// </summary>
    private static StackPanel Body(params Control[] children)
    {
        StackPanel p = new StackPanel();
        foreach (Control c in children)
            if (c != null) p.Children.Add(c);
        return p;
    }

    private static TextBlock Para(string text, string testId = null)
    {
        TextBlock t = Ux.Text(text, "Garvora.Text.Body");
        t.TextWrapping = TextWrapping.Wrap;
        t.Margin = new Thickness(0, 0, 0, 12);
        if (testId != null) AutomationProperties.SetAutomationId(t, testId);
        return t;
    }

    /// <summary>What the save sheet offers: this device, or the workspace when it is offered,
    /// with the other screens a workspace save affects listed under it.</summary>
    internal static PosDesignSaveSheet Choose(PosShell shell, PosDesignSaveChoice c,
        Action<string> save)
    {
        StackPanel options = new StackPanel();
        StackPanel extra = new StackPanel();
        // Holds "device" or "workspace"; the OK button and Enter read it when they fire, so they
        // save whichever target is selected at that moment.
        string target = "device";
        PosDesignSaveSheet sheet = null;
        // Declared before assignment because SelectTarget, defined below, calls it.
        Action refresh = null;
        Button ok = Action(PosAppStrings.DesignModeSave, "pos-dm-save-ok",
            () => { shell.Close(sheet); save(target); }, ButtonKind.Primary);
        // Rebuilds both panels from scratch on every change, so the selection marks and the notes
        // under them always match `target`.
        refresh = () =>
        {
            options.Children.Clear();
            options.Children.Add(Choice(PosAppStrings.DesignModeSaveDevice,
                PosAppStrings.DesignModeSaveDeviceHint(c.DeviceName), "pos-dm-save-device",
                PosIconName.DevicesCheck, () => { SelectTarget("device"); }, selected: target == "device"));
            if (c.WorkspaceOption)
            {
                List<string> notes = new List<string>();
                // Both notes are joined with ". "; if neither applies the hint is null and the
                // workspace choice shows no caption.
                if (c.AffectedKnown) notes.Add(PosAppStrings.DesignModeSaveWorkspaceHint(c.Affected));
                if (c.DropsProfile) notes.Add(PosAppStrings.DesignModeSaveDropsProfile);
                // TargetName is used when present, otherwise WorkspaceName.
                options.Children.Add(Choice(PosAppStrings.DesignModeSaveWorkspace(c.TargetName ?? c.WorkspaceName),
                    notes.Count > 0 ? string.Join(". ", notes) : null, "pos-dm-save-workspace",
                    PosIconName.Store, () => { SelectTarget("workspace"); }, selected: target == "workspace"));
            }
            extra.Children.Clear();
            // Lists other affected screens only for the workspace target; others named A and B
            // give the caption text followed by "A, B".
            if (target == "workspace" && c.Others.Count > 0)
            {
                string others = PosAppStrings.DesignModeSaveOthers + " "
                    + string.Join(", ", c.Others.Select(o => o.Name));
                Control g = Ux.Caption(others);
                ((TextBlock)g).TextWrapping = TextWrapping.Wrap;
                g.Margin = new Thickness(4, 0, 0, 10);
                extra.Children.Add(Ux.Group("pos-dm-save-others", g, others));
            }
            // The device target shows the device name and, when Rebind is set, an info banner
            // naming the workspace.
            if (target == "device")
            {
                Control note = Ux.Caption(PosAppStrings.DesignModeSaveName + ": " + c.DeviceName);
                note.Margin = new Thickness(4, 0, 0, 8);
                AutomationProperties.SetAutomationId(note, "pos-dm-save-name");
                extra.Children.Add(note);
                if (c.Rebind)
                    extra.Children.Add(Ux.Banner(PosAppStrings.DesignModeSaveRebind(c.WorkspaceName),
                        BannerTone.Info, "pos-dm-save-rebind"));
            }
        };
        // Focus is checked before refresh because clearing the options removes the focused choice
        // button; focus then moves to OK, but only when it was inside the sheet.
        void SelectTarget(string t)
        {
            bool wasFocused = sheet != null && sheet.IsKeyboardFocusWithin;
            target = t;
            refresh();
            if (wasFocused) ok.Focus();
        }
        // Focus opens on the save action; the device target starts selected.
        refresh();
        // Options sit above the extra notes so the notes read as detail of the current choice.
        StackPanel body = new StackPanel();
        body.Children.Add(options);
        body.Children.Add(extra);
        // Enter does the same as OK, and OK is also the opening focus.
        sheet = new PosDesignSaveSheet(shell, PosAppStrings.DesignModeSaveTitle, body, "pos-dm-save-sheet",
            () => { shell.Close(sheet); save(target); },
            Footer(Action(PosAppStrings.DesignModeBack, "pos-dm-save-back",
                () => shell.Close(sheet)), ok), ok);
        return sheet;
    }

    /// <summary>Save outcome sheet: the message, with retry, resume, or discard behind its own
    /// confirmation, each when given.</summary>
    internal static PosDesignSaveSheet Result(PosShell shell, string text, string testId,
        Action retry, Action resume, Action discard)
    {
        PosDesignSaveSheet sheet = null;
        // Wraps a caller action so the sheet closes first.
        Action Wrap(Action a) => () => { shell.Close(sheet); a(); };
        Button back = Action(PosAppStrings.DesignModeBack, "pos-dm-save-result-back",
            () => shell.Close(sheet));
        // Back is always present and first in the footer; the others follow only when their action
        // is given.
        List<Control> buttons = new List<Control> { back };
        if (discard != null)
            buttons.Add(PosDesignSheetKit.TwoStep(PosAppStrings.DesignModeResumeDiscard,
                PosAppStrings.DesignModeDiscardOk + "?", "pos-dm-save-discard", Wrap(discard), ButtonKind.Danger));
        // Focus ends on the last added of back, resume and retry, so retry wins when given.
        Control focus = back;
        if (resume != null)
        {
            Button b = Action(PosAppStrings.DesignModeResumeContinue, "pos-dm-save-resume", Wrap(resume),
                retry != null ? ButtonKind.Normal : ButtonKind.Primary);
            buttons.Add(b);
            focus = b;
        }
        if (retry != null)
        {
            Button b = Action(PosAppStrings.DesignModeSaveRetry, "pos-dm-save-retry", Wrap(retry),
                ButtonKind.Primary);
            buttons.Add(b);
            focus = b;
        }
        // The warning banner carries testId itself; the sheet's id appends "-sheet".
        StackPanel body = Body(Ux.Banner(text, BannerTone.Warning, testId));
        sheet = new PosDesignSaveSheet(shell, PosAppStrings.DesignModeSaveTitle, body, testId + "-sheet",
            retry == null ? null : Wrap(retry), Footer(buttons.ToArray()), focus);
        return sheet;
    }

    /// <summary>
    /// The choose callback receives "copy", "theirs" or "mine"; ops only changes the confirm text
    /// of the take button.
    /// </summary>
    internal static PosDesignSaveSheet Conflict(PosShell shell, string body,
        IReadOnlyList<string> diff, Action<string> choose, int ops = 0)
    {
        PosDesignSaveSheet sheet = null;
        Action Chose(string r) => () => { shell.Close(sheet); choose(r); };
        StackPanel detail = new StackPanel();
        detail.Margin = new Thickness(0, 0, 0, 10);
        // Each diff line becomes its own bulleted caption.
        foreach (string d in diff) detail.Children.Add(Ux.Caption("· " + d));
        Button keep = ChoiceRow(PosAppStrings.DesignModeConflictCopy, "pos-dm-conflict-copy",
            PosIconName.ScreenshotCopy, Chose("copy"), primary: true);
        Button take = PosDesignSheetKit.TwoStep(PosAppStrings.DesignModeConflictTake,
            ops > 0 ? PosAppStrings.DesignModeDiscardTitle(ops) : PosAppStrings.DesignModeDiscardOk + "?",
            "pos-dm-conflict-take", Chose("theirs"), ButtonKind.Normal);
        // Order: message, diff group only when diff is non-empty (Body drops the null), copy,
        // overwrite, then take with its consequence below.
        StackPanel panel = Body(Para(body),
            diff.Count > 0 ? Ux.Group("pos-dm-conflict-diff", detail, string.Join("; ", diff)) : null,
            keep,
            ChoiceRow(PosAppStrings.DesignModeConflictOverwrite, "pos-dm-conflict-overwrite",
                PosIconName.File_edit, Chose("mine")),
            Hinted(AsRow(take, PosIconName.Refresh), PosAppStrings.DesignModeSourceTakeConfirm));
        // No footer and no Enter action; focus opens on the copy choice.
        sheet = new PosDesignSaveSheet(shell, PosAppStrings.DesignModeConflictTitle, panel,
            "pos-dm-conflict", focus: keep);
        return sheet;
    }

    /// <summary>A command row: icon, label left — a command, not a selection.</summary>
    private static Button AsRow(Button b, PosIconName icon)
    {
        b.Icon(icon);
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        b.HorizontalContentAlignment = HorizontalAlignment.Left;
        b.Margin = new Thickness(0, 0, 0, 10);
        return b;
    }

    /// <summary>A command with its consequence stated under it.</summary>
    private static Control Hinted(Button b, string hint)
    {
        // The button keeps a 2-unit gap and the caption takes the 10-unit gap, matching the hinted
        // layout in Choice.
        b.Margin = new Thickness(0, 0, 0, 2);
        AutomationProperties.SetHelpText(b, hint);
        TextBlock h = Ux.Caption(hint);
        h.TextWrapping = TextWrapping.Wrap;
        h.Margin = new Thickness(4, 0, 0, 10);
        return Ux.Column(0, b, h);
    }

    /// <summary>
    /// Same row look as Choice but without a selection mark or hint, for commands that act at once.
    /// </summary>
    private static Button ChoiceRow(string label, string testId, PosIconName icon, Action run,
        bool primary = false, bool enabled = true)
    {
        Button b = Ux.Button(label, Ux.Id(testId), run, primary ? ButtonKind.Primary : ButtonKind.Normal, enabled);
        b.Icon(icon);
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        b.HorizontalContentAlignment = HorizontalAlignment.Left;
        b.Res(Layoutable.MinHeightProperty, "Pos.Size.Target");
        b.Margin = new Thickness(0, 0, 0, 10);
        return b;
    }

    /// <summary>The save limit: retire another stored target to make room. Each retire is
    /// two-step against mistakes and the sheet has no Enter action; focus opens on "Back", or on
    /// the workspace choice when <paramref name="workspaceOption"/> offers it, which retires
    /// nothing.</summary>
    internal static PosDesignSaveSheet Limit(PosShell shell, bool workspaceOption,
        IReadOnlyList<PosDesignProfileRow> retire, Action toWorkspace, Action<string> retireAndSave)
    {
        StackPanel body = Body(Ux.Banner(PosAppStrings.DesignModeSaveLimit,
            BannerTone.Warning, "pos-dm-save-limit-text"));
        // Index 0 is the banner, the only child Body received.
        body.Children[0].Margin = new Thickness(0, 0, 0, 12);
        PosDesignSaveSheet sheet = null;
        // This local Close wraps an action so the sheet closes before it runs; inside this method
        // it hides the instance Close.
        Action Close(Action a) => () => { shell.Close(sheet); a(); };
        Button back = Action(PosAppStrings.DesignModeBack, "pos-dm-save-limit-back",
            () => shell.Close(sheet));
        Control focus = back;
        if (workspaceOption)
        {
            Button ws = ChoiceRow(PosAppStrings.DesignModeSaveLimitWorkspace,
                "pos-dm-save-limit-workspace", PosIconName.Store, Close(toWorkspace),
                primary: true);
            body.Children.Add(ws);
            focus = ws;
        }
        foreach (PosDesignProfileRow r in retire)
        {
            // The label uses DeviceName, or Name when that is null; the test id and callback both
            // use WorkspaceId.
            Button b = PosDesignSheetKit.TwoStep(PosAppStrings.DesignModeSaveLimitRetire(r.DeviceName ?? r.Name),
                PosAppStrings.DesignModeResetOk + "?", "pos-dm-save-limit-retire-" + r.WorkspaceId,
                Close(() => retireAndSave(r.WorkspaceId)), ButtonKind.Normal);
            body.Children.Add(Hinted(AsRow(b, PosIconName.DeviceInfo),
                PosDesignSaveRules.ProfileCaption(r, PosAppStrings.DesignModeOtherStale)));
        }
        // No onEnter is passed, so Enter does nothing on this sheet.
        sheet = new PosDesignSaveSheet(shell, PosAppStrings.DesignModeSaveTitle, body, "pos-dm-save-limit",
            footer: Footer(back), focus: focus);
        return sheet;
    }

    internal static PosDesignSaveSheet Confirm(PosShell shell, string title, string text,
        string okLabel, string testId, string okId, string backId, string backLabel,
        Action ok, Action back = null, bool danger = false)
    {
        PosDesignSaveSheet sheet = null;
        // Cancel closes even when no back callback is given.
        Button cancel = Action(backLabel, backId, () => { shell.Close(sheet); back?.Invoke(); });
        Button go = danger
            ? Danger(okLabel, okId, () => { shell.Close(sheet); ok(); })
            : Action(okLabel, okId, () => { shell.Close(sheet); ok(); }, ButtonKind.Primary);
        // Enter runs ok even for danger; focus opens on cancel for danger and on the OK button
        // otherwise. Null text leaves the body empty.
        sheet = new PosDesignSaveSheet(shell, title,
            Body(text == null ? null : Para(text)),
            testId, () => { shell.Close(sheet); ok(); }, Footer(cancel, go), danger ? cancel : go);
        return sheet;
    }

    /// <summary>Other screens with saved appearance, each captioned with its profile state;
    /// the chosen one is taken.</summary>
    internal static PosDesignSaveSheet Others(PosShell shell, IReadOnlyList<PosDesignProfileRow> rows,
        Action<string> take)
    {
        PosDesignSaveSheet sheet = null;
        // WorkspaceId of the picked row; null until a row is pressed.
        string chosen = null;
        StackPanel list = new StackPanel();
        // Declared before RefreshList because the list items focus it and the refresh updates its
        // enabled state.
        Button ok = null;
        void RefreshList()
        {
            list.Children.Clear();
            foreach (PosDesignProfileRow r in rows)
            {
                string state = PosDesignSaveRules.ProfileCaption(r, PosAppStrings.DesignModeOtherStale);
                // A row shows as selected when its WorkspaceId equals `chosen`; pressing one sets
                // `chosen` and rebuilds the whole list.
                ToggleButton t = Ux.ListItem(r.Name + " — " + state, "pos-dm-other-" + r.WorkspaceId,
                    () =>
                    {
                        bool wasFocused = sheet != null && sheet.IsKeyboardFocusWithin;
                        chosen = r.WorkspaceId;
                        RefreshList();
                        if (wasFocused) ok.Focus();
                    }, chosen == r.WorkspaceId);
                t.Res(Layoutable.MinHeightProperty, "Pos.Size.Target");
                AutomationProperties.SetName(t, r.Name + " — " + state);
                t.Margin = new Thickness(0, 0, 0, 6);
                list.Children.Add(t);
            }

            // OK is enabled only once a row is chosen; the guard covers a refresh before OK
            // exists.
            if (ok != null) ok.IsEnabled = chosen != null;
        }

        ok = Action(PosAppStrings.DesignModeOtherTake, "pos-dm-other-ok", () =>
        {
            // Guards against a press while nothing is chosen, since OK starts disabled.
            if (chosen == null) return;
            shell.Close(sheet);
            take(chosen);
        }, ButtonKind.Primary, false);
        RefreshList();
        StackPanel body = Body(Para(PosAppStrings.DesignModeSourceTakeConfirm), list);
        Button back = Action(PosAppStrings.DesignModeBack, "pos-dm-other-back",
            () => shell.Close(sheet));
        sheet = new PosDesignSaveSheet(shell, PosAppStrings.DesignModeOtherTitle, body,
            "pos-dm-other-sheet", () => { if (chosen != null) { shell.Close(sheet); take(chosen); } },
            Footer(back, ok), list.Children.Count > 0 ? list.Children[0] : back);
        return sheet;
    }
}
