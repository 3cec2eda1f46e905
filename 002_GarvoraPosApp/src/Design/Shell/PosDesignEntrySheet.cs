/*
 * Builds the modal sheets of design mode: the entry choice shown before design mode starts, plus
 * the unsaved-bill, resume-draft, discard, exit and keyboard-help sheets. A private constructor
 * wraps a body and an optional footer with PosSheet.Frame, wires Close as the frame's close
 * action, sets the accessible name and can focus a control on open. The public constructor fills
 * the entry body through Build. The static factories build their buttons first and construct the
 * sheet last, so each button handler reaches the sheet through a captured variable that is
 * assigned after construction. Each button closes the sheet, and any further action runs only
 * after that close.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Pos.App.Design.Save;
using Garvora.Pos.Design.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Icons;
using System;
using System.Globalization;

namespace Garvora.Pos.App.Design.Shell;

/// <summary>Entrada, guardar, descartar, reanudar, salir y ayuda.</summary>
public sealed class PosDesignEntrySheet : UserControl, IPosSheet
{
    private readonly PosDesignMode _mode;
    private readonly Action? _onEnter;
    /// <summary>
    /// Set only when the body is a StackPanel, so Build can append to it. _footer likewise stays
    /// null unless the footer is a WrapPanel, and Build adds its Cancel button only in that case.
    /// </summary>
    private readonly StackPanel? _body;
    private readonly WrapPanel? _footer;

    private PosDesignEntrySheet(
        PosDesignMode mode,
        string title,
        Control body,
        string testId,
        Action? onEnter = null,
        Control? footer = null,
        Control? focus = null)
    {
        _mode = mode;
        _onEnter = onEnter;
        _body = body as StackPanel;
        _footer = footer as WrapPanel;
        // Close is handed to the frame, so the frame's own close control removes this sheet from
        // the shell. The body scrolls and the sheet expands to its available space.
        Content = PosSheet.Frame(
            title, body, Close, testId,
            footer: footer,
            bodyScroll: true,
            expand: true);
        AutomationProperties.SetName(this, title);
        if (focus is not null)
            PosDesignSheetKit.FocusOnOpen(this, focus);
    }

    private Screens.PosShell Shell => _mode.Shell;

    private void Close()
    {
        Shell.Close(this);
    }

    /// <summary>
    /// Reports whether Enter was consumed. Only Resume passes an onEnter action, so every other
    /// sheet returns false and leaves Enter to the caller.
    /// </summary>
    public bool OnEnter()
    {
        if (_onEnter is null)
            return false;
        _onEnter();
        return true;
    }

    /// <summary>
    /// The body is a new StackPanel, so _body is never null here and Build can use it. Focus is
    /// passed as null because Build sets focus itself when a continue button exists.
    /// </summary>
    public PosDesignEntrySheet(
        PosDesignMode mode,
        PosDesignVia via,
        PosDesignEntryFacts facts,
        PosDesignEntryStep step)
        : this(mode, PosAppStrings.DesignModeEntryTitle, new StackPanel(), "pos-dm-entry",
            footer: PosDesignSheetKit.Footer(),
            focus: null)
    {
        Build(_body!, via, step);
    }

    private void Build(StackPanel col, PosDesignVia via, PosDesignEntryStep step)
    {
        // Blocked steps show only a warning banner and no continue button. PaymentInProgress uses
        // the payment text and CheckoutSessionActive uses the device text. The site choice and
        // Cancel are still added below.
        if (step is PosDesignEntryStep.PaymentInProgress
            or PosDesignEntryStep.CheckoutSessionActive)
        {
            col.Children.Add(Ux.Banner(
                step == PosDesignEntryStep.PaymentInProgress
                    ? PosAppStrings.DesignModeEntryBlockedPayment
                    : PosAppStrings.DesignModeEntryBlockedDevice,
                BannerTone.Warning,
                id: "pos-dm-entry-blocked"));
        }
        else if (step == PosDesignEntryStep.SheetLocked)
        {
            // A locked sheet shows an info banner and an Approve button. That button closes the
            // sheet and calls the same ContinueAsync as the normal path, and it gets the focus.
            col.Children.Add(Ux.Banner(
                PosAppStrings.DesignModeEntryManagerOnly,
                BannerTone.Info,
                id: "pos-dm-entry-locked"));
            var approve = Choice(
                PosAppStrings.DesignModeEntryApprove, null, "pos-dm-entry-approve",
                PosIconName.Lock,
                () =>
                {
                    Close();
                    _mode.ContinueAsync(via);
                },
                out var approveBtn);
            col.Children.Add(approve);
            PosDesignSheetKit.FocusOnOpen(this, approveBtn);
        }
        else
        {
            // In the default case the primary "here" choice, which carries a hint, continues
            // design mode with the same via and takes the focus.
            var here = Choice(
                PosAppStrings.DesignModeEntryHere,
                PosAppStrings.DesignModeEntryHereHint,
                "pos-dm-entry-here",
                PosIconName.Screen,
                () =>
                {
                    Close();
                    _mode.ContinueAsync(via);
                },
                out var hereBtn,
                primary: true);
            col.Children.Add(here);
            PosDesignSheetKit.FocusOnOpen(this, hereBtn);
        }

        // The site choice is added whatever the step is, including the blocked ones.
        col.Children.Add(Choice(
            PosAppStrings.DesignModeEntrySite,
            PosAppStrings.DesignModeEntrySiteHint,
            "pos-dm-entry-site",
            PosIconName.Disc,
            () =>
            {
                Close();
                _mode.OpenSite();
            }));

        var cancel = Act(PosAppStrings.DesignModeCancel, "pos-dm-entry-cancel",
            Close);
        // The left margin spaces Cancel from any earlier footer content, and the vertical margins
        // keep it in line with the footer row.
        cancel.Margin = new Avalonia.Thickness(8, 4, 0, 4);
        _footer?.Children.Add(cancel);
    }

    // ——— Helpers ———
    private static Control Choice(
        string label,
        string? hint,
        string testId,
        PosIconName icon,
        Action run,
        bool primary = false)
    {
        // Same as the overload below, with the button discarded for callers that do not need to
        // focus it.
        return Choice(label, hint, testId, icon, run, out _, primary);
    }

    private static Control Choice(
        string label,
        string? hint,
        string testId,
        PosIconName icon,
        Action run,
        out Button button,
        bool primary = false)
    {
        var b = Ux.Button(label, Ux.Id(testId), run, primary
            ? ButtonKind.Primary
            : ButtonKind.Normal);
        button = b;
        PosDesignSheetKit.Icon(b, icon);
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        b.HorizontalContentAlignment = HorizontalAlignment.Left;
        Ux.Res(b, MinHeightProperty, "Pos.Size.Target");
        // The spacing to the next item comes out at 10 either way. Without a hint the button
        // itself gets bottom margin 10. With a hint the button gets 2 and the caption below it
        // gets 10.
        b.Margin = new Avalonia.Thickness(0, 0, 0, hint is null ? 10 : 2);
        if (hint is null)
            return b;

        // The hint is also exposed as automation help text, so screen readers hear what the
        // caption shows.
        AutomationProperties.SetHelpText(b, hint);
        var cap = Ux.Caption(hint);
        cap.TextWrapping = TextWrapping.Wrap;
        cap.Margin = new Avalonia.Thickness(4, 0, 0, 10);
        // The button and its caption are stacked with zero spacing; the margins above control the
        // gaps.
        return Ux.Column(0, b, cap);
    }

    private static Control Footer(params Control[] buttons) =>
        PosDesignSheetKit.Footer(buttons);

    private static Button Act(string label, string testId, Action run,
        ButtonKind kind = ButtonKind.Normal)
    {
        var b = Ux.Button(label, Ux.Id(testId), run, kind);
        Ux.Res(b, MinHeightProperty, "Pos.Size.Target");
        return b;
    }

    private static StackPanel Body(params Control[] children)
    {
        var p = new StackPanel();
        foreach (var c in children)
            p.Children.Add(c);
        return p;
    }

    private static TextBlock Para(string text)
    {
        var t = Ux.Text(text, "Garvora.Text.Body",
            wrap: true, medium: false);
        t.TextWrapping = TextWrapping.Wrap;
        t.Margin = new Avalonia.Thickness(0, 0, 0, 12);
        return t;
    }

    internal static PosDesignEntrySheet Unsaved(PosDesignMode mode, Action saveBill)
    {
        // The handlers dereference sh, which is still null at this point. They can run only on a
        // click, which happens after sh is assigned below.
        PosDesignEntrySheet? sh = null;
        var save = Act(PosAppStrings.DesignModeEntrySaveBill,
            "pos-dm-entry-save-bill", () =>
            {
                mode.Shell.Close(sh!);
                saveBill();
            }, ButtonKind.Primary);
        var stay = Act(PosAppStrings.DesignModeEntryStay,
            "pos-dm-entry-stay", () => mode.Shell.Close(sh!));
        // The body is empty, so the title alone carries the message. Focus starts on Save.
        sh = new PosDesignEntrySheet(mode,
            PosAppStrings.DesignModeEntryUnsavedTitle,
            Body(), "pos-dm-entry-unsaved",
            footer: Footer(stay, save), focus: save);
        return sh;
    }

    internal static PosDesignEntrySheet Resume(
        PosDesignMode mode,
        PosDesignDraft draft,
        string? workspace,
        Action resume,
        Action discard)
    {
        PosDesignEntrySheet? sh = null;
        // StartedAt is parsed with the invariant culture and treated as UTC when it carries no
        // offset. It is then shown in local time with the current culture's short "g" pattern. A
        // missing or unparsable value shows "—".
        var when = DateTimeOffset.TryParse(
            draft.StartedAt,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal,
            out var w)
            ? w.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
            : "—";
        // When no workspace name is given, the generic target-workspace label is used.
        var body = Para(PosAppStrings.DesignModeResumeBody(
            draft.Ops.Count, when,
            workspace ?? PosAppStrings.DesignModeTargetWorkspace));
        var cont = Act(PosAppStrings.DesignModeResumeContinue,
            "pos-dm-resume-continue", () =>
            {
                mode.Shell.Close(sh!);
                resume();
            }, ButtonKind.Primary);
        // Discard goes through TwoStep, whose confirmation title includes the draft's operation
        // count.
        var dis = PosDesignSheetKit.TwoStep(
            PosAppStrings.DesignModeResumeDiscard,
            PosAppStrings.DesignModeDiscardTitle(draft.Ops.Count),
            "pos-dm-resume-discard", () =>
            {
                mode.Shell.Close(sh!);
                discard();
            }, ButtonKind.Danger);
        // The onEnter action repeats Continue, so pressing Enter resumes the draft, and Continue
        // also gets the initial focus.
        sh = new PosDesignEntrySheet(mode,
            PosAppStrings.DesignModeResumeTitle,
            Body(body), "pos-dm-resume",
            () =>
            {
                mode.Shell.Close(sh!);
                resume();
            }, Footer(dis, cont), cont);
        return sh;
    }

    internal static PosDesignEntrySheet Discard(PosDesignMode mode, int count, Action discard)
    {
        PosDesignEntrySheet? sh = null;
        var ok = Act(PosAppStrings.DesignModeDiscardOk,
            "pos-dm-discard-ok", () =>
            {
                mode.Shell.Close(sh!);
                discard();
            }, ButtonKind.Danger);
        // This call comes after Act has set the target size, so the destructive OK button ends up
        // with the critical minimum height instead.
        Ux.Res(ok, MinHeightProperty, "Pos.Size.Critical");
        var back = Act(PosAppStrings.DesignModeBack, "pos-dm-discard-back",
            () => mode.Shell.Close(sh!));
        // Focus starts on Back rather than on the destructive OK button.
        sh = new PosDesignEntrySheet(mode,
            PosAppStrings.DesignModeDiscardTitle(count),
            Body(), "pos-dm-discard",
            footer: Footer(back, ok), focus: back);
        return sh;
    }

    internal static PosDesignEntrySheet ExitAsk(
        PosDesignMode mode,
        Action save,
        Action defer,
        Action discard)
    {
        PosDesignEntrySheet? sh = null;
        // Shared by the save, defer and discard paths so that each one closes the sheet before
        // running its action.
        void Once(Action a)
        {
            mode.Shell.Close(sh!);
            a();
        }

        // With no session the count is 0. The confirmation then falls back to the discard-OK label
        // plus "?". With 3 ops it reads DiscardTitle(3).
        var count = mode.Session?.Ops.Count ?? 0;
        var dis = PosDesignSheetKit.TwoStep(
            PosAppStrings.DesignModeExitDiscard,
            count > 0
                ? PosAppStrings.DesignModeDiscardTitle(count)
                : PosAppStrings.DesignModeDiscardOk + "?",
            "pos-dm-exit-discard", () => Once(discard), ButtonKind.Normal);
        // The discard button is styled like Choice buttons (icon, stretch, left content, bottom
        // margin 10) so it lines up in the column. Here it uses Normal kind, while Resume uses
        // Danger.
        PosDesignSheetKit.Icon(dis, PosIconName.Clock);
        dis.HorizontalAlignment = HorizontalAlignment.Stretch;
        dis.HorizontalContentAlignment = HorizontalAlignment.Left;
        dis.Margin = new Avalonia.Thickness(0, 0, 0, 10);
        var body = Body(
            Choice(PosAppStrings.DesignModeExitSave,
                null, "pos-dm-exit-save", PosIconName.Save, () => Once(save),
                out var save1, primary: true),
            Choice(PosAppStrings.DesignModeExitDefer,
                null, "pos-dm-exit-defer", PosIconName.Minimize, () => Once(defer),
                out _),
            dis);
        // The footer's Stay button only closes the sheet, and focus starts on Save.
        sh = new PosDesignEntrySheet(mode,
            PosAppStrings.DesignModeExitTitle,
            body, "pos-dm-exit",
            footer: Footer(Act(PosAppStrings.DesignModeExitStay,
                "pos-dm-exit-stay", () => mode.Shell.Close(sh!))),
            focus: save1);
        return sh;
    }

    internal static PosDesignEntrySheet Help(PosDesignMode mode)
    {
        var col = Body(Para(PosAppStrings.DesignModeSampleHint));
        // Each row docks the key text on the left with a minimum width of 150, so descriptions
        // line up, and the wrapping description fills the rest of the row.
        void Key(string keys, string what)
        {
            var row = new DockPanel { Margin = new Avalonia.Thickness(0, 0, 0, 6) };
            var k = Ux.Text(keys, "Garvora.Text.Body", wrap: false, medium: true);
            k.MinWidth = 150;
            DockPanel.SetDock(k, Dock.Left);
            row.Children.Add(k);
            row.Children.Add(Ux.Text(what, "Garvora.Text.Body",
                wrap: true, medium: false));
            col.Children.Add(row);
        }

        Key("Tab / Shift+Tab", $"{PosAppStrings.DesignModeActNext} / {PosAppStrings.DesignModeActPrev}");
        Key("← → ↑ ↓", PosAppStrings.DesignModeActNext);
        Key("Alt+← → ↑ ↓", PosAppStrings.DesignModeActMove);
        Key("Enter", PosAppStrings.DesignModeActProps);
        Key("Shift+F10", PosAppStrings.DesignModeMore);
        Key("F2", PosAppStrings.DesignModeActLabel);
        Key("Delete", PosAppStrings.DesignModeActHide);
        Key("Insert, Ctrl+L", PosAppStrings.DesignModeLibTitle);
        Key("Ctrl+Z", PosAppStrings.DesignModeUndo);
        Key("Ctrl+Y, Ctrl+Shift+Z", PosAppStrings.DesignModeRedo);
        Key("Ctrl+S", PosAppStrings.DesignModeSave);
        Key("Ctrl+1 · Ctrl+2", $"{PosAppStrings.DesignModeViewScreen} · {PosAppStrings.DesignModeViewList}");
        Key("Esc", PosAppStrings.DesignModeCancel);
        Key("Ctrl+Shift+D", PosAppStrings.DesignModeEntryTitle);
        // The help sheet has no footer and no Enter action, so OnEnter returns false and it closes
        // only through the frame.
        return new PosDesignEntrySheet(mode,
            PosAppStrings.DesignModeKeys, col,
            "pos-dm-keys");
    }
}
