/*
 * Shows a modal sheet for writing off order lines: a read-only list of the lines, one reason
 * chosen from chips, an optional note and a print toggle, which Confirm bundles into a draft for
 * the model. Attach subscribes to the model's state and posts each change to the UI dispatcher.
 * The view is built on the first open state, refreshed on every change and closed once the state
 * reports not open. Every close path calls the model's Dismiss, so the model's state decides when
 * the sheet goes away.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using TextWrapping = Avalonia.Media.TextWrapping;

namespace Garvora.Pos.App.Screens;

// Modal: review written-off lines, pick exactly one reason, optional note, persist.
public sealed class PosWriteoffView : UserControl, IPosSheet
{
    /// <summary>
    /// Shared with Attach's handler, which pushes each new state into Refresh.
    /// </summary>
    readonly PosWriteoffModel _model;
    readonly WrapPanel _reasons = new();
    readonly TextBox _note;
    readonly CheckBox _print;
    readonly StackPanel _status = new();
    readonly ContentControl _footer = new() { IsTabStop = false, Focusable = false };
    /// <summary>
    /// The chip whose id equals this value is drawn selected; if no reason id matches, no chip
    /// shows selected until one is tapped.
    /// </summary>
    string _reason = "waste";
    /// <summary>
    /// The busy flag from the last Refresh; chip taps are ignored while it is set.
    /// </summary>
    bool _busy;

    PosWriteoffView(PosWriteoffModel model, WriteoffUiState st)
    {
        _model = model;
        var form = new StackPanel();
        var intro = Ux.Caption(PosAppStrings.WriteoffIntro);
        intro.Margin = new Avalonia.Thickness(0, 0, 0, 8);
        form.Children.Add(intro);

        // Lines summary (read-only grouping).
        form.Children.Add(Ux.Section(PosAppStrings.WriteoffLinesTitle));
        var lines = new StackPanel
        {
            Margin = new Avalonia.Thickness(0, 4, 0, 8),
        };
        // Null items render an empty list instead of throwing.
        foreach (var it in st.Items ?? System.Array.Empty<Garvora.Pos.Taking.PosWriteoffItem>())
        {
            var name = new StackPanel();
            name.Children.Add(Ux.Text(it.ItemName, "Garvora.Text.Body"));
            if (!string.IsNullOrWhiteSpace(it.OptionsText))
                name.Children.Add(Ux.Caption(it.OptionsText));
            var qty = Ux.Text("× " + Garvora.Pos.Taking.PosWriteoff.Qty(it.Quantity), "Garvora.Text.Body");
            qty.Margin = new Avalonia.Thickness(12, 0, 0, 0);
            var row = Ux.Split(name, qty);
            row.Margin = new Avalonia.Thickness(0, 2, 0, 2);
            lines.Children.Add(row);
        }

        form.Children.Add(Ux.Group("pos-writeoff-lines", lines, PosAppStrings.WriteoffLinesTitle));

        // Reason affordances.
        form.Children.Add(Ux.Section(PosAppStrings.WriteoffReasonLabel));
        _reasons.Margin = new Avalonia.Thickness(0, 4, 0, 4);
        form.Children.Add(Ux.Group("pos-writeoff-reason", _reasons, PosAppStrings.WriteoffReasonLabel));
        RenderReasons();

        _note = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 56,
            MaxHeight = 120,
            MaxLength = 500,
            Padding = new Avalonia.Thickness(8, 6),
            PlaceholderText = PosAppStrings.WriteoffNotePlaceholder,
        };

        AutomationProperties.SetAutomationId(_note, Ux.Id("pos-writeoff-note"));
        AutomationProperties.SetName(_note, PosAppStrings.WriteoffNoteLabel);
        AutomationProperties.SetHelpText(_note, PosAppStrings.WriteoffNotePlaceholder);
        form.Children.Add(Ux.Labeled(PosAppStrings.WriteoffNoteLabel, _note));

        _print = new CheckBox
        {
            Content = PosAppStrings.WriteoffPrintBlank,
            IsChecked = true,
            MinHeight = 40,
            Margin = new Avalonia.Thickness(0, 8, 0, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetAutomationId(_print, Ux.Id("pos-writeoff-print"));
        AutomationProperties.SetName(_print, PosAppStrings.WriteoffPrintBlank);
        form.Children.Add(_print);
        // Built once from the initial state; Refresh never adds or removes this banner.
        if (st.NeedsApproval)
        {
            var need = Ux.Banner(PosAppStrings.WriteoffNeedsApproval, BannerTone.Warning,
                Ux.Id("pos-writeoff-needs-approval"));
            need.Margin = new Avalonia.Thickness(0, 8, 0, 0);
            form.Children.Add(need);
        }
        // Left empty here; Refresh fills it with the current error, if any.
        form.Children.Add(_status);
        // The frame's close action only asks the model to dismiss; the sheet is removed when the
        // resulting not-open state reaches Attach.
        Content = PosSheet.Frame(
            PosAppStrings.WriteoffTitle, form, () => Close(),
            "pos-writeoff-modal", _footer);
        AutomationProperties.SetName(this, PosAppStrings.WriteoffTitle);
    }

    public static void Attach(PosShell shell, PosWriteoffModel model)
    {
        PosWriteoffView? open = null;
        // Posting moves the handler onto the UI thread, whichever thread raised Changed.
        model.State.Changed += st => shell.Dispatcher.Post(() =>
        {
            if (!st.Open)
            {
                // Clearing open first means a later open state builds a fresh view rather than
                // reusing the closed one.
                if (open is not null) { var o = open; open = null; shell.Close(o); }
                return;
            }
            if (open is null)
            {
                // The line list is read from this first state only; later states reuse this view
                // and change only busy, error and the footer.
                open = new PosWriteoffView(model, st);
                shell.Open(open, "writeoff", SheetPlacement.Center, 520);
            }
            // Runs for a new view too, which is what first fills the footer.
            open.Refresh(st);
        });
    }

    /// <summary>
    /// Blocks dismissal while a save is in flight.
    /// </summary>
    public bool CanDismiss => !_model.State.Value.Busy;

    // Enter = confirm (BUT-031).
    public bool OnEnter()
    {
        // Always reports Enter as handled, even when Confirm's guard skips the save.
        Confirm();
        return true;
    }

    public void OnClosed() => _model.Dismiss();

    void Close() => _model.Dismiss();

    void Confirm()
    {
        var st = _model.State.Value;
        // Same condition that enables the confirm button. The returned task is not awaited; the
        // outcome arrives as a new state through Refresh.
        if (st is null || st.Busy || st.Items is not { Count: > 0 }) return;
        // A null note is sent as "", and an unchecked or indeterminate print box is sent as false.
        _model.ConfirmAsync(new Garvora.Pos.Taking.PosWriteoffDraft(
            _reason, _note.Text ?? "", _print.IsChecked == true));
    }

    // Radio group — exactly one reason.
    void RenderReasons()
    {
        _reasons.Children.Clear();
        foreach (var r in Garvora.Pos.Taking.PosWriteoff.Reasons)
        {
            var id = r;
            var b = Ux.Chip(PosWriteoffModel.ReasonLabel(id), _reason == id,
                "pos-writeoff-reason-" + id, () =>
                {
                    if (_busy) return;
                    _reason = id;
                    // Rebuilds every chip so that only the tapped reason shows selected.
                    RenderReasons();
                });
            b.IsEnabled = !_busy;
            _reasons.Children.Add(b);
        }
    }

    void Refresh(WriteoffUiState st)
    {
        // Chips are rebuilt only when busy flips, not on every state change.
        if (_busy != st.Busy)
        {
            _busy = st.Busy;
            RenderReasons();
        }
        _note.IsEnabled = !st.Busy;
        _print.IsEnabled = !st.Busy;

        // Cleared on every refresh, so an error disappears once the state no longer carries it.
        _status.Children.Clear();
        if (st.Error is { } e)
        {
            var b = ScreenTone.Error(e, "Garvora.Text.Caption");
            b.Margin = new Avalonia.Thickness(0, 8, 0, 0);
            _status.Children.Add(Ux.Group("pos-writeoff-error", b, e));
        }
        // Rebuilt on every refresh. While busy, the confirm label becomes "…" and both buttons are
        // disabled.
        _footer.Content = PosSheet.Actions(
            Ux.Button(PosAppStrings.WriteoffCancel, Ux.Id("pos-writeoff-cancel"),
                () => Close(), enabled: !st.Busy),
            Ux.Button(st.Busy ? "…" : PosAppStrings.WriteoffConfirm,
                Ux.Id("pos-writeoff-confirm"), Confirm,
                ButtonKind.Primary, !st.Busy && st.Items is { Count: > 0 }));
    }
}
