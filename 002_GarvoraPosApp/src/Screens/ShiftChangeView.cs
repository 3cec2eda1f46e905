/*
 * Shows a shift-change sheet that mirrors the state of a PosShiftChangeModel. Attach listens for
 * state changes and opens a fresh sheet, refreshes the open one, or closes it. Refresh rebuilds
 * the status lines, shift chips, input fields, error and footer from each state. Typing flows back
 * through the model's setters. Selecting, sending and dismissing also go through the model, so the
 * view itself holds only what was last shown.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Garvora.Pos.Money;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// De shift-wissel-sheet: een lijst met shifts om uit te kiezen, daaronder
/// begin, einde en reden, en een knop om de aanvraag te versturen. Zonder shifts
/// toont de sheet alleen de melding van het model.
/// </summary>
public sealed class ShiftChangeView : UserControl, IPosSheet
{
    private readonly PosShiftChangeModel _model;
    private readonly TextBox _start;
    private readonly TextBox _end;
    private readonly TextBox _reason;
    private readonly Control _fields;
    private readonly StackPanel _status = new();
    private readonly StackPanel _shifts = new();
    private readonly ContentControl _fieldsSlot = new() { IsTabStop = false, Focusable = false };
    private readonly StackPanel _error = new();
    private readonly ContentControl _footer = new() { IsTabStop = false, Focusable = false };
    /// <summary>
    /// Key of the last built chip list; null until the first Refresh, so that first call always
    /// builds the chips.
    /// </summary>
    private string? _shownShifts;

    private ShiftChangeView(PosShiftChangeModel model)
    {
        _model = model;
        // maxLength 5 caps the start and end boxes at five characters; the reason box allows 500.
        _start = Ux.Input(Ux.Id("pos-shift-change-start"),
            PosAppStrings.ServiceShiftChangeStart, "", maxLength: 5);
        _end = Ux.Input(Ux.Id("pos-shift-change-end"),
            PosAppStrings.ServiceShiftChangeEnd, "", maxLength: 5);
        _reason = Ux.Input(Ux.Id("pos-shift-change-reason"),
            PosAppStrings.ServiceShiftChangeReason, "", maxLength: 500);
        // Refresh writes the state into these boxes, which raises TextChanged; comparing with the
        // state first keeps those writes from being sent back to the model as edits.
        _start.TextChanged += (_, _) =>
        { if (_start.Text != model.State.Value.Start) model.SetStart(_start.Text ?? ""); };
        _end.TextChanged += (_, _) =>
        { if (_end.Text != model.State.Value.End) model.SetEnd(_end.Text ?? ""); };
        _reason.TextChanged += (_, _) =>
        { if (_reason.Text != model.State.Value.Reason) model.SetReason(_reason.Text ?? ""); };
        _fields = Ux.Column(8,
            Ux.Split(Ux.Labeled(PosAppStrings.ServiceShiftChangeStart, _start),
                Ux.Labeled(PosAppStrings.ServiceShiftChangeEnd, _end)),
            Ux.Labeled(PosAppStrings.ServiceShiftChangeReason, _reason));
        var hint = Ux.Caption(PosAppStrings.ServiceShiftChangeHint);
        hint.Margin = new(0, 0, 0, 12);
        Content = PosSheet.Frame(Garvora.Pos.App.Strings.PosAppStrings.ServiceShiftChangeTitle,
                    Ux.Column(8, hint, _status, _shifts, _fieldsSlot, _error),
                    model.Dismiss, "pos-shift-change-sheet",
                    footer: _footer,
                    stretchBody: true);
        // The first render uses the current state, so the sheet is filled before any Changed event
        // arrives.
        Refresh(model.State.Value);
    }

    /// <summary>Bekabelt de sheet aan het model; Enter verstuurt zodra een shift gekozen is.</summary>
    public static void Attach(PosShell shell, PosShiftChangeModel model)
    {
        ShiftChangeView? open = null;
        // Every change is posted to the shell's dispatcher, so the controls are touched on the UI
        // thread with the state carried by that event.
        model.State.Changed += st => DispatcherCompat.BeginInvoke(shell.Dispatcher, () =>
        {
            if (!st.Open)
            {
                // Handmatig of achterliggend weg — de sheet gaat mee.
                if (open is { } o) { open = null; shell.Close(o); }
                return;
            }
            // Een nieuwe opening krijgt een verse sheet — nooit plakken aan de oude.
            if (open is null) { open = new(model); shell.Open(open, "shift-change", SheetPlacement.Center, 480); }
            open.Refresh(st);
        });
    }

    /// <summary>
    /// While a request runs the sheet cannot be dismissed.
    /// </summary>
    public bool CanDismiss => !_model.State.Value.Busy;

    public bool OnEnter()
    {
        // Versturen alleen met een gekozen shift en zonder lopende aanvraag.
        var state = _model.State.Value;
        // SubmitAsync is started without awaiting it. Enter returns true even when nothing is
        // sent.
        if (state is not null && state.Selected is not null && !state.Busy)
            _model.SubmitAsync();
        return true;
    }

    public void OnClosed() => _model.Dismiss();

    private void Refresh(ShiftChangeUiState st)
    {
        // A null shift list is treated as empty.
        var shifts = st.Shifts ?? Array.Empty<WorkShift>();
        // Loading, empty message and the "for" line are rebuilt each time and can appear together.
        _status.Children.Clear();
        if (st.Loading)
            _status.Children.Add(Ux.Group("pos-shift-change-loading",
                Ux.Caption(PosAppStrings.ServiceShiftChangeLoading),
                PosAppStrings.ServiceShiftChangeLoading));
        var empty = st.Empty;
        if (empty is not null)
            _status.Children.Add(Ux.Group("pos-shift-change-empty",
                Ux.Text(empty, role: "Garvora.Text.Body"), empty));
        if (shifts.Count > 0)
        {
            var who = PosAppStrings.ServiceShiftChangeFor(st.Name);
            _status.Children.Add(Ux.Group("pos-shift-change-who",
                Ux.Text(who, role: "Garvora.Text.Body"), who));
        }

        // Opnieuw bouwen heft het hover-effect op — dus alleen wanneer de lijst
        // werkelijk anders is.
        var key = $"{st.SelectedId}|{st.Busy}|{string.Join(",", shifts.Select(s => s.Id))}";
        // Example: selection "7", not busy, shifts 3 and 7 give "7|False|3,7". A change in
        // selection or Busy rebuilds the chips, since they show both.
        if (key != _shownShifts)
        {
            _shownShifts = key;
            _shifts.Children.Clear();
            foreach (var s in shifts)
            {
                var row = Ux.Chip(ShiftChange.RowText(s), s.Id == st.SelectedId,
                    Ux.Id("pos-shift-change-shift-" + s.Id), () => _model.Select(s.Id));
                row.IsEnabled = !st.Busy;
                row.Margin = new(0, 0, 0, 4);
                _shifts.Children.Add(row);
            }
        }
        // De velden verschijnen pas zodra er shifts zijn.
        if (shifts.Count > 0 && !ReferenceEquals(_fieldsSlot.Content, _fields))
            _fieldsSlot.Content = _fields;
        // Writing only on difference leaves the caret alone while typing. The fields slot is
        // filled once shifts exist and is not emptied again.
        if (_start.Text != st.Start) _start.Text = st.Start;
        if (_end.Text != st.End) _end.Text = st.End;
        if (_reason.Text != st.Reason) _reason.Text = st.Reason;
        _start.IsEnabled = _end.IsEnabled = _reason.IsEnabled = !st.Busy;

        // Errors are rebuilt from scratch, so a state without Error removes the old banner.
        _error.Children.Clear();
        if (st.Error is { } err)
            _error.Children.Add(Ux.Group("pos-shift-change-error",
                MoneyUx.ToneLine(err, BannerTone.Error, role: "Pos.Text.Caption"), err));

        // The footer is rebuilt on every refresh. Cancel is always there; send appears only with a
        // selected shift and shows "…" while busy.
        var actions = new List<Control> { Ux.Button(PosAppStrings.PosCancel, onClick: _model.Dismiss,
            kind: ButtonKind.Quiet, enabled: !st.Busy) };
        if (st.Selected is not null)
            actions.Add(Ux.Button(st.Busy ? "…" : PosAppStrings.ServiceShiftChangeSend, Ux.Id("pos-shift-change-submit"),
                () => _model.SubmitAsync(), kind: ButtonKind.Primary, enabled: !st.Busy));
        _footer.Content = PosSheet.Actions([.. actions]);
    }
}
