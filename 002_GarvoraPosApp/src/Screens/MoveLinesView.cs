/*
 * Hosts the move-lines sheet. Attach listens to the model's state feed on the shell dispatcher: it
 * creates and opens a single view on the first non-null state, hands every state to that view to
 * repaint, and closes it on null. The view's own MoveSelection holds the chosen quantities and
 * target across repaints. Steppers and radio buttons change that selection and then call Render,
 * which rebuilds the body and footer from the latest state plus the selection. Confirm passes the
 * selection to the model, and both dismiss paths go back to the model.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.Taking;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Host;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

/// Pick the qty of each open-order line and where to move it. The sheet frame
/// comes from PosSheet; only its contents live here.
public sealed class MoveLinesView : UserControl, IPosSheet
{
    private readonly TakingMoveLines _model;
    /// <summary>
    /// Created once per view and never replaced, so picks survive each new model state Attach
    /// assigns.
    /// </summary>
    private readonly MoveSelection _sel = new();
    /// <summary>
    /// Body and footer are swapped wholesale on every Render; they are not tab stops, so focus
    /// lands on their children.
    /// </summary>
    private readonly ContentControl _body = new() { IsTabStop = false, Focusable = false };
    private readonly ContentControl _footer = new() { IsTabStop = false, Focusable = false };
    /// <summary>
    /// A default instance so CanDismiss and the guards have a value before Attach assigns the first
    /// state.
    /// </summary>
    private MoveLinesUi _ui = new();

    /// Opens the sheet on the first state, repaints on each one and closes it
    /// when the model's state goes null.
    public static void Attach(PosShell shell, TakingMoveLines model)
    {
        // Captured by the handler below and shared by every callback from this Attach, so at most
        // one view is tracked at a time.
        MoveLinesView? open = null;
        model.State.Changed += ui =>
            DispatcherCompat.BeginInvoke(shell.Dispatcher, () =>
            {
                if (ui == null)
                {
                    // Clearing open before closing lets a later non-null state open a fresh view
                    // instead of reusing the closed one.
                    if (open is { } closing) { open = null; shell.Close(closing); }
                    return;
                }
                if (open == null)
                {
                    // Created only on the first non-null state after Attach or after a close; the
                    // constructor is private, so this is the only way in.
                    open = new MoveLinesView(model);
                    shell.Open(open, "move-lines", placement: SheetPlacement.Right, width: 560);
                }
                // The first state takes this path too, so a newly opened sheet renders
                // immediately.
                open._ui = ui;
                open.Render();
            });
    }

    private MoveLinesView(TakingMoveLines model)
    {
        _model = model;

        var hint = Ux.Caption(PosAppStrings.MoveLinesHint);
        hint.Margin = new Thickness(0, 0, 0, 8);

        Content = PosSheet.Frame(
            title: PosAppStrings.MoveLinesTitle,
            body: Ux.Column(0, hint, _body),
            dismiss: Dismiss,
            testId: "pos-move-lines-sheet",
            footer: _footer);
    }

    // ---- IPosSheet ----
    public bool CanDismiss => !_ui.Busy;
    /// <summary>
    /// Enter counts as handled even when Confirm returns early on its guard.
    /// </summary>
    public bool OnEnter() { Confirm(); return true; }
    /// The sheet closed.
    public void OnClosed() => _model.Dismiss();

    private void Dismiss() => _model.Dismiss();

    private void Confirm()
    {
        // The same CanConfirm check decides whether the footer's confirm button is enabled, so
        // Enter and the button agree.
        if (!_sel.CanConfirm(_ui) || _sel.Target is not { } target) return;
        // The outcome reaches the screen only as a new model state through Attach; nothing here
        // repaints.
        _model.ConfirmAsync(_sel.Refs, target);
    }

    private void Render()
    {
        var body = new StackPanel();
        // The error banner sits above everything and shows even while loading.
        if (_ui.Error is { } e) body.Children.Add(Ux.Banner(e, BannerTone.Error, Ux.Id("pos-move-lines-error")));
        if (_ui.Loading) body.Children.Add(new LoadingBox());
        else
        {
            body.Children.Add(Heading(PosAppStrings.MoveLinesLines));
            foreach (var l in _ui.Lines) body.Children.Add(LineRow(l));

            body.Children.Add(Heading(PosAppStrings.MoveLinesTarget));
            var targets = _ui.Targets;
            // If both lists are empty a single muted note replaces them; otherwise a caption
            // appears only for each non-empty list.
            if (targets.OpenBills.Count == 0 && targets.FreeTables.Count == 0)
                body.Children.Add(Ux.Muted(PosAppStrings.MoveLinesNoTargets));
            if (targets.OpenBills.Count > 0)
            {
                body.Children.Add(Ux.Caption(PosAppStrings.MoveLinesOpenBills));
                foreach (var o in targets.OpenBills)
                    body.Children.Add(TargetRow(o.Label, o, $"pos-move-target-o-{o.OrderId}"));
            }
            if (targets.FreeTables.Count > 0)
            {
                body.Children.Add(Ux.Caption(PosAppStrings.MoveLinesFreeTables));
                foreach (var t in targets.FreeTables)
                    body.Children.Add(TargetRow(t.Name, t, $"pos-move-target-t-{t.Id}"));
            }
        }
        _body.Content = body;

        var confirm = Ux.Button(PosAppStrings.MoveLinesConfirm, Ux.Id("pos-move-lines-confirm"), Confirm,
                                ButtonKind.Primary, enabled: _sel.CanConfirm(_ui));
        // Disabled while busy, matching CanDismiss.
        var cancel = Ux.Button(PosAppStrings.MoveLinesCancel, Ux.Id("pos-move-lines-cancel"), Dismiss,
                               enabled: !_ui.Busy);
        _footer.Content = PosSheet.Actions(cancel, confirm);
    }

    private static TextBlock Heading(string text)
    {
        var h = Ux.Section(text);
        h.Margin = new Thickness(0, 12, 0, 4);
        return h;
    }

    /// Name, a "× N" caption with a sent tag on lines already sent, and the
    /// −/qty/+ stepper.
    private Control LineRow(MovableLine l)
    {
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Ux.Text(l.Name, "Garvora.Text.Body"));
        // The same Format shows both the line's full quantity and the picked amount in the
        // stepper.
        var detail = Ux.Row(Ux.Caption("× " + MoveSelection.Format(l.Quantity)));
        if (l.Sent)
        {
            var sent = Ux.Text(PosAppStrings.MoveLinesSentTag, "Garvora.Text.Caption",
                               Ux.Rgb(0xB45309), false, true);
            sent.Margin = new Thickness(8, 0, 0, 0);
            detail.Children.Add(sent);
        }
        text.Children.Add(detail);

        var dec = Ux.Button("−", Ux.Id($"pos-move-dec-{l.LineId}"), () => Step(l, -1),
                            enabled: _sel.CanDec(l) && !_ui.Busy);
        dec.MinWidth = 48;
        var qty = Ux.Text(MoveSelection.Format(_sel.Of(l.LineId)), "Garvora.Text.Body", bold: true);
        qty.Width = 44;
        qty.TextAlignment = TextAlignment.Center;
        qty.VerticalAlignment = VerticalAlignment.Center;
        var inc = Ux.Button("+", Ux.Id($"pos-move-inc-{l.LineId}"), () => Step(l, +1),
                            enabled: _sel.CanInc(l) && !_ui.Busy);
        inc.MinWidth = 48;
        var row = Ux.Split(text, Ux.Row(
            dec,
            Ux.Group($"pos-move-qty-{l.LineId}", qty, qty.Text), inc));
        row.Margin = new Thickness(0, 4, 0, 4);
        return Ux.Group($"pos-move-line-{l.LineId}", row, l.Name);
    }

    /// <summary>
    /// Render is the only thing that refreshes the stepper text and enablement from _sel, so each
    /// step repaints.
    /// </summary>
    private void Step(MovableLine l, int delta) { _sel.Step(l, delta); Render(); }

    private Control TargetRow(string label, MoveTarget target, string testId)
    {
        // After each rebuild, the checked radio is whichever target equals _sel.Target.
        var rb = new RadioButton
        {
            Content = label, GroupName = "move-target",
            IsChecked = Equals(_sel.Target, target), MinHeight = 48,
            VerticalContentAlignment = VerticalAlignment.Center, IsEnabled = !_ui.Busy
        };
        AutomationProperties.SetAutomationId(rb, testId);
        AutomationProperties.SetName(rb, label);
        // IsCheckedChanged also fires on uncheck — only a check selects.
        rb.IsCheckedChanged += (_, _) =>
        {
            // The handler is attached after the initializer, so the initial IsChecked does not
            // re-enter here.
            if (rb.IsChecked != true) return;
            _sel.Target = target;
            // Render replaces these radio buttons, so the one that fired is discarded.
            Render();
        };
        return rb;
    }
}
