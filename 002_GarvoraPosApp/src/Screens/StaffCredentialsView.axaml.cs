/*
 * Renders a staff-credentials flow's state as a centered sheet with two steps. While signed out it
 * shows a masked login value and digit pad, and the caller authenticates. Once signed in it shows
 * employee chips; after one is picked, it shows PIN and badge fields with save and clear buttons.
 * Attach keeps at most one view per flow, creating, re-rendering or closing it on each Changed.
 * The view only reads flow.Ui.Value and calls flow actions, so keypad taps, typed keys, HID scans
 * and Enter all turn into flow calls whose results come back as new states.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Core.Models;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Money;
using Garvora.Scan;
using Garvora.Scan.Classify;
using Garvora.Scan.Hid;

namespace Garvora.Pos.App.Screens;

/// <summary>Manage a colleague's PIN / staff-card badge; a signed-out caller authenticates first.</summary>
public sealed class StaffCredentialsView : UserControl, IPosSheet, IHidDirectInput
{
    /// <summary>
    /// One sheet per open session. A Changed that arrives while the sheet is open re-renders it in
    /// place, and a closed state removes it. Work is posted to the shell dispatcher so view changes
    /// run on the UI thread, and it renders the flow's state as it is then: a state passed by keys
    /// typed since would write their box back to an older text, which comes back as an edit.
    /// </summary>
    public static void Attach(PosShell shell, StaffCredentialsFlow flow)
    {
        // Captured by the handler, so successive posted renders share the view that is currently
        // shown and reuse it instead of opening another.
        StaffCredentialsView? open = null;
        flow.Ui.Changed += _ => shell.Dispatcher.Post(() =>
        {
            var st = flow.Ui.Value;
            if (!st.Open)
            {
                if (open is { } close)
                {
                    // The field is cleared before shell.Close, so this handler never tries to
                    // close the same view twice.
                    open = null;
                    shell.Close(close);
                }
                return;
            }
            if (open is null)
            {
                // The first open state creates the view and opens it; later open states only
                // re-render it.
                open = new StaffCredentialsView(flow);
                shell.Open(open, "staff-credentials", SheetPlacement.Center, 460);
            }
            open.Render(st);
        });
    }

    /// <summary>Customer-facing label for a manage outcome. Never the raw server <c>code</c>.</summary>
    public static string MsgText(StaffCredentialsMsg m) => m switch
    {
        StaffCredentialsMsg.BadCredentials => PosAppStrings.PosPinInvalid,
        StaffCredentialsMsg.BadBadge => PosAppStrings.ServiceBadgeInvalid,
        StaffCredentialsMsg.NoRights => PosAppStrings.ServiceManageAuthNoRights,
        StaffCredentialsMsg.Network => PosAppStrings.PosPinNetworkError,
        StaffCredentialsMsg.Generic => PosAppStrings.ServiceErrGeneric,
        StaffCredentialsMsg.PinTaken => PosAppStrings.ServiceErrPinTaken,
        StaffCredentialsMsg.PinInvalid => PosAppStrings.ServiceErrPinInvalid,
        StaffCredentialsMsg.BadgeTaken => PosAppStrings.ServiceErrBadgeTaken,
        StaffCredentialsMsg.BadgeInvalid => PosAppStrings.ServiceErrBadgeInvalid,
        StaffCredentialsMsg.BadgeUnavailable => PosAppStrings.ServiceErrBadgeUnavailable,
        StaffCredentialsMsg.ServerNoRights => PosAppStrings.ServiceErrNoRights,
        StaffCredentialsMsg.OutOfScope => PosAppStrings.ServiceErrOutOfScope,
        StaffCredentialsMsg.PinSaved => PosAppStrings.ServiceManagePinSaved,
        StaffCredentialsMsg.BadgeSaved => PosAppStrings.ServiceManageBadgeSaved,
        StaffCredentialsMsg.BadgeCleared => PosAppStrings.ServiceManageBadgeCleared,
        _ => PosAppStrings.ServiceErrGeneric,
    };

    private readonly StaffCredentialsFlow _flow;
    /// <summary>
    /// Rebuilt from scratch on every Render.
    /// </summary>
    private readonly StackPanel _body;
    /// <summary>
    /// The two boxes are created once and kept across renders, so typed text, caret and focus
    /// survive the rebuild of _body.
    /// </summary>
    private readonly TextBox _pin;
    private readonly TextBox _badge;
    /// <summary>
    /// True only while Sync writes a box's text, so the TextChanged handlers can tell that write
    /// from a user edit.
    /// </summary>
    private bool _syncing;

    private StaffCredentialsView(StaffCredentialsFlow flow)
    {
        _flow = flow;
        _body = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
        // The frame's close action goes through flow.Close rather than closing the sheet directly.
        Content = PosSheet.Frame(PosAppStrings.ServiceManageTitle, _body, flow.Close, "pos-staff-credentials");

        // The PIN box is masked and capped at six characters.
        _pin = Ux.Input(Ux.Id("pos-staff-credentials-pin"), PosAppStrings.ServiceManageNewPin, isPassword: true, maxLength: 6);
        // TextChanged comes after the write, once Render has ended: a box that only shows the flow's value (emptied
        // after a save) is no edit and must not clear the saved note.
        _pin.TextChanged += (_, _) => { if (!_syncing && (_pin.Text ?? "") != flow.Ui.Value.PinInput) flow.SetPinInput(_pin.Text ?? ""); };
        _badge = Ux.Input(Ux.Id("pos-staff-credentials-badge"), PosAppStrings.ServiceManageBadgePlaceholder, maxLength: 64);
        // Same rule as the PIN box: a text equal to the flow's BadgeInput is not sent back to the
        // flow; the badge box is capped at 64 characters.
        _badge.TextChanged += (_, _) => { if (!_syncing && (_badge.Text ?? "") != flow.Ui.Value.BadgeInput) flow.SetBadgeInput(_badge.Text ?? ""); };

        // The on-screen keypad types into the view with nothing focused; while signed out,
        // typed characters and Backspace go to the login value.
        Focusable = true;
        // Tunnel routing lets this view see typed text before any child, and marking it handled
        // keeps it out of the fields.
        AddHandler(InputElement.TextInputEvent, (_, e) =>
        {
            // Once an actor is set, typing passes through untouched to the focused text box.
            if (flow.Ui.Value.Actor is not null) return;
            // Each character is forwarded on its own, so a multi-character text event becomes
            // several AuthKey calls.
            foreach (var ch in e.Text ?? "") flow.AuthKey(ch);
            e.Handled = true;
        }, RoutingStrategies.Tunnel);
        AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // Only Backspace is taken while signed out; other keys are left unhandled.
            if (flow.Ui.Value.Actor is not null || e.Key != Key.Back) return;
            flow.AuthBackspace();
            e.Handled = true;
        }, RoutingStrategies.Tunnel);
        // Focus on load lets keypad typing reach the tunnel handlers with no field focused.
        Loaded += (_, _) => Focus();
    }

    /// <summary>
    /// When the shell closes the sheet, the flow is closed too; the Open check skips the call when
    /// the close came from a state that is already closed.
    /// </summary>
    public void OnClosed() { if (_flow.Ui.Value.Open) _flow.Close(); }

    /// <summary>A scan while signed out replaces the login value and authenticates; otherwise a non-card scan fills the focused badge field and the focused field's Enter saves.</summary>
    public bool OnHidScan(ScanEvent scan)
    {
        var st = _flow.Ui.Value;
        // While a request is running, the scan is reported as handled and otherwise ignored.
        if (st.Busy) return true;
        if (st.Actor is null)
        {
            // The flow only edits the login value key by key, so it is emptied with one backspace
            // per character (an AuthValue of "12" takes two calls) before the scan is typed in.
            for (var i = st.AuthValue.Length; i > 0; i--) _flow.AuthBackspace();
            foreach (var ch in scan.Raw) _flow.AuthKey(ch);
            // Not awaited; the outcome arrives as a later Changed.
            _flow.AuthenticateAsync();
            return true;
        }
        // Card scans never overwrite the badge text, and only a focused badge field receives a
        // scan.
        if (scan.Source != ScanSource.Card && _badge.IsKeyboardFocusWithin)
        {
            _badge.Text = scan.Raw;
            _badge.CaretIndex = _badge.Text.Length;
        }
        // With neither field focused the scan is left unhandled; otherwise OnEnter saves the
        // focused field, so a card scan into the badge field saves the text already there.
        return (_pin.IsKeyboardFocusWithin || _badge.IsKeyboardFocusWithin) && OnEnter();
    }

    public bool OnEnter()
    {
        // Signed out, Enter authenticates whatever is focused; signed in, it saves only the
        // focused field and does nothing otherwise, yet still reports the key as handled.
        if (_flow.Ui.Value.Actor is null) _flow.AuthenticateAsync();
        else if (_pin.IsKeyboardFocusWithin) _flow.SavePinAsync();
        else if (_badge.IsKeyboardFocusWithin) _flow.SaveBadgeAsync();
        return true;
    }

    private void Render(StaffCredentialsUi st)
    {
        // The focused box is recorded before the clear, because removing controls from the tree
        // drops their focus.
        var focus = _pin.IsKeyboardFocusWithin ? _pin : _badge.IsKeyboardFocusWithin ? _badge : null;
        _body.Children.Clear();
        if (st.Actor is null) RenderAuth(st); else RenderEdit(st);
        // A note and an error can both appear, the note above the error.
        if (st.Note is { } note) _body.Children.Add(Ux.Group("pos-staff-credentials-note",
            ScreenTone.Toned(MsgText(note), "Pos.SuccessText", "Garvora.Text.Caption"), MsgText(note)));
        if (st.Error is { } err) _body.Children.Add(Ux.Group("pos-staff-credentials-error",
            ScreenTone.Error(MsgText(err)), MsgText(err)));
        // The button reads Cancel before sign-in and Done after it, and is disabled while busy.
        var close = Ux.Wide(Ux.Button(st.Actor is null ? PosAppStrings.PosCancel : PosAppStrings.ServiceManageDone,
            Ux.Id("pos-staff-credentials-close"), _flow.Close, ButtonKind.Normal, !st.Busy));
        close.Margin = new Thickness(0, 10, 0, 0);
        _body.Children.Add(close);
        // Focus is restored with an Input-priority post, after the rebuilt controls are in place;
        // signed out with no box focused, the view takes focus so keypad typing keeps working.
        if (focus is not null) Dispatcher.UIThread.Post(() => focus.Focus(), DispatcherPriority.Input);
        else if (st.Actor is null) Focus();
    }

    private void RenderAuth(StaffCredentialsUi st)
    {
        var hint = Ux.Caption(PosAppStrings.ServiceManageAuthHint);
        hint.TextAlignment = Avalonia.Media.TextAlignment.Center;
        hint.Margin = new Thickness(0, 0, 0, 10);
        _body.Children.Add(hint);
        // A badge-like value always shows eight bullets, which hides its length; anything else
        // shows one bullet per character, so "1234" shows four.
        var digits = StaffBadge.LooksLikeBadge(st.AuthValue);
        var masked = Ux.Text(st.AuthValue.Length == 0 ? PosAppStrings.PosPinInputPlaceholder : new string('•', digits ? 8 : st.AuthValue.Length),
            "Garvora.Text.Headline", bold: true);
        masked.HorizontalAlignment = HorizontalAlignment.Center;
        // The group is given only a bullet or the placeholder as its text, never the login value.
        var box = Ux.Group("pos-staff-credentials-auth-input", masked, st.AuthValue.Length == 0 ? PosAppStrings.PosPinInputPlaceholder : "•");
        box.HorizontalAlignment = HorizontalAlignment.Center;
        _body.Children.Add(box);
        // Three columns hold 1–9, then backspace, 0 and an empty Border, which keeps 0 in the
        // middle column.
        var pad = new UniformGrid { Columns = 3, Margin = new Thickness(0, 10, 0, 10) };
        foreach (var d in "123456789") pad.Children.Add(PadKey(d.ToString(), !st.Busy, () => _flow.AuthKey(d)));
        // Backspace is disabled when there is nothing to delete.
        pad.Children.Add(PadKey("⌫", !st.Busy && st.AuthValue.Length > 0, _flow.AuthBackspace));
        pad.Children.Add(PadKey("0", !st.Busy, () => _flow.AuthKey('0')));
        pad.Children.Add(new Border());
        _body.Children.Add(pad);
        _body.Children.Add(Ux.Wide(Ux.Button(st.Busy ? "…" : PosAppStrings.ServiceManageConfirm,
            Ux.Id("pos-staff-credentials-auth"), () => _flow.AuthenticateAsync(), ButtonKind.Primary, st.CanAuthenticate), 8));
    }

    private void RenderEdit(StaffCredentialsUi st)
    {
        _body.Children.Add(Ux.Section(PosAppStrings.ServiceManageEmployee));
        // The empty-list caption is skipped while loading or after an error, so a failed or
        // pending load is not shown as "no employees".
        if (st.Employees.Count == 0 && !st.Busy && st.Error is null)
            _body.Children.Add(Ux.Caption(PosAppStrings.ServiceManageNoEmployees));
        var chips = new WrapPanel { Margin = new Thickness(0, 4, 0, 8) };
        foreach (EmployeeEntry e in st.Employees)
        {
            // Entries without a Sub cannot be picked, so they get no chip.
            if (e.Sub is not { } sub) continue;
            var c = Ux.Button(string.IsNullOrWhiteSpace(e.Name) ? "—" : e.Name,
                Ux.Id("pos-staff-credentials-employee"), () => _flow.Pick(sub), st.TargetSub == sub ? ButtonKind.Primary : ButtonKind.Normal, enabled: !st.Busy);
            c.Margin = new Thickness(0, 0, 6, 6);
            chips.Children.Add(c);
        }
        _body.Children.Add(chips);
        // The PIN and badge fields appear only after an employee is picked.
        if (st.TargetSub is null) return;
        Sync(_pin, st.PinInput);
        Sync(_badge, st.BadgeInput);
        // The kept boxes still belong to last render's containers, and an Avalonia control can
        // have only one parent, so they are removed before being added again.
        Detach(_pin); Detach(_badge);
        var pinSave = Ux.Button(PosAppStrings.ServiceManageSetPin, Ux.Id("pos-staff-credentials-pin-save"), () => _flow.SavePinAsync(), ButtonKind.Normal, st.CanSavePin);
        pinSave.Margin = new Thickness(6, 0, 0, 0);
        var row = new DockPanel();
        DockPanel.SetDock(pinSave, Dock.Right);
        row.Children.Add(pinSave);
        // A DockPanel's last child fills the remaining space, so the PIN box stretches left of the
        // right-docked save button.
        row.Children.Add(_pin);
        _body.Children.Add(Ux.Labeled(PosAppStrings.ServiceManageNewPin, row));
        var badgeLabel = Ux.Labeled(PosAppStrings.ServiceManageBadgeTitle, _badge);
        badgeLabel.Margin = new Thickness(0, 8, 0, 0);
        _body.Children.Add(badgeLabel);
        var badgeSave = Ux.Button(PosAppStrings.ServiceManageBadgeSave, Ux.Id("pos-staff-credentials-badge-save"), () => _flow.SaveBadgeAsync(), ButtonKind.Normal, st.CanSaveBadge);
        // Clearing is allowed whenever not busy, even when the badge field is empty.
        var badgeClear = Ux.Button(PosAppStrings.ServiceManageBadgeClear, Ux.Id("pos-staff-credentials-badge-clear"), () => _flow.ClearBadgeAsync(), ButtonKind.Normal, !st.Busy);
        badgeClear.Margin = new Thickness(6, 0, 0, 0);
        var badgeRow = Ux.Row(badgeSave, badgeClear);
        badgeRow.Margin = new Thickness(0, 6, 0, 0);
        _body.Children.Add(badgeRow);
    }

    private void Sync(TextBox box, string want)
    {
        // Skipping an identical text leaves the caret where the user put it.
        if ((box.Text ?? "") == want) return;
        // The flag marks this write as the view's own; the handlers' comparison with the flow's
        // value covers a TextChanged raised after the flag is reset.
        _syncing = true;
        box.Text = want;
        box.CaretIndex = want.Length;
        _syncing = false;
    }

    private static void Detach(TextBox box)
    {
        // Does nothing when the box has no parent or its parent is not a Panel.
        if (box.Parent is Panel p) p.Children.Remove(box);
    }

    /// <summary>
    /// Each key's id is built from its label, for example "pin-key-7".
    /// </summary>
    private static Button PadKey(string label, bool enabled, System.Action onClick) => ScreenTone.Key(Ux.Button(label, Ux.Id("pin-key-" + label), onClick, enabled: enabled));
}
