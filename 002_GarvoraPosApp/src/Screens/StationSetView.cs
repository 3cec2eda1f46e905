/*
 * Builds a modal sheet for choosing a kitchen-display station set, driven entirely by a
 * PosStationSetModel's state. Attach subscribes to state changes and runs each one on the shell's
 * dispatcher. It creates and opens the view on the first open state, re-renders it on later ones,
 * and closes it when the state is no longer open. Refresh rebuilds the body and footer from
 * scratch each time. An option click calls PickAsync without awaiting it, and cancel or closing
 * the sheet calls Dismiss.
 */
using Avalonia.Controls;
using Avalonia.Collections;
using Avalonia.Layout;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.App.Strings;

namespace Garvora.Pos.App.Screens;

/// <summary>Station-set chooser sheet for the kitchen display. Lists the sets offered by
/// the model, an option for all stations, closed stations and errors, and a cancel
/// action.</summary>
public sealed class StationSetView : UserControl, IPosSheet
{
    private readonly PosStationSetModel _model;
    private readonly StackPanel _body = new();
    private readonly ContentControl _footer = new() { IsTabStop = false, Focusable = false };

    private StationSetView(PosStationSetModel model)
    {
        _model = model;
        Content = PosSheet.Frame(PosAppStrings.WinStationSetTitle, _body, model.Dismiss,
            "pos-kds-station-set-sheet", footer: _footer);
        Refresh(model.State.Value);
    }

    /// <summary>Attach (lazily) when state opens, close when it closes.</summary>
    public static void Attach(PosShell shell, PosStationSetModel model)
    {
        // Captured per subscription, so repeated open states reuse the one view instead of
        // stacking sheets.
        StationSetView? open = null;
        model.State.Changed += st => DispatcherCompat.BeginInvoke(shell.Dispatcher, () =>
        {
            if (!st.Open)
            {
                if (open is { } view)
                {
                    // Cleared before closing, so a later closed state, such as one that may follow
                    // Dismiss from OnClosed, finds no view and does nothing.
                    open = null;
                    shell.Close(view);
                }
                return;
            }
            if (open is null)
            {
                open = new StationSetView(model);
                shell.Open(open, "kds-station-set", SheetPlacement.Center, width: 460);
            }
            open.Refresh(st);
        });
    }

    /// <summary>
    /// Dismissal is refused while the state reports Busy.
    /// </summary>
    public bool CanDismiss => !_model.State.Value.Busy;

    public void OnClosed() => _model.Dismiss();

    private Button Option(string label, bool current, string testId, string? setId, bool busy)
    {
        // The current option gets a check mark and primary style. Every option is disabled while
        // busy, and a null setId picks all stations.
        var option = Ux.Wide(Ux.Button((current ? "✓ " : "") + label, Ux.Id(testId),
            () => { _ = _model.PickAsync(setId); }, current ? ButtonKind.Primary : ButtonKind.Normal, !busy), 8);
        option.HorizontalContentAlignment = HorizontalAlignment.Left;
        return option;
    }

    private void Refresh(StationSetUiState st)
    {
        _body.Children.Clear();
        // The placeholder shows only while loading with no sets yet, so already listed sets stay
        // visible during a reload.
        if (st.Loading && st.OwnSets.Count == 0)
        {
            _body.Children.Add(Ux.Caption("…"));
        }
        foreach (var set in st.OwnSets)
        {
            _body.Children.Add(Option($"{set.Name}", set.Id == st.ActiveId, $"pos-kds-station-set-option-{set.Id}", set.Id, st.Busy));
        }
        // The all-stations option appears only alongside at least one set and is current when
        // ActiveId is null.
        if (st.OwnSets.Count > 0)
        {
            _body.Children.Add(Option(PosAppStrings.WinStationSetAll, st.ActiveId is null, "pos-kds-station-set-option-none", null, st.Busy));
        }
        if (st.Closed.Count > 0)
        {
            var closedMessage = PosAppStrings.WinStationSetClosed(string.Join(", ", st.Closed));
            _body.Children.Add(Ux.Group("pos-kds-station-closed", Ux.Text(closedMessage, "Garvora.Text.Body"), closedMessage));
        }
        if (st.Error is { } error)
        {
            _body.Children.Add(Ux.Group("pos-kds-station-set-error", Ux.Caption(error), error));
        }
        var hint = Ux.Caption(PosAppStrings.WinStationSetHint);
        hint.Margin = new Avalonia.Thickness(0, 12, 0, 0);
        _body.Children.Add(hint);
        // The footer is rebuilt each refresh so cancel's enabled state follows Busy.
        _footer.Content = PosSheet.Actions(Ux.Button(PosAppStrings.PosCancel, null, _model.Dismiss, ButtonKind.Normal, !st.Busy));
    }
}
