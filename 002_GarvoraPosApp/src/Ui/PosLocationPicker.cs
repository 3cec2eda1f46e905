using Garvora.Pos.App.Screens;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;

namespace Garvora.Pos.App.Ui;

/// <summary>
/// "Which shop is this terminal" — the head line shows the active location's name, and tapping
/// it offers a choice when switching is allowed. The sheet lists the offered locations and
/// chooses one on tap.
/// </summary>
public sealed class PosLocationPicker : UserControl, IPosSheet
{
    private readonly PosSession _session;

    private PosLocationPicker(PosSession session, IReadOnlyList<Garvora.Core.Models.LocationInfo> choices)
    {
        _session = session;
        var current = session.CurrentLocation?.Id;
        var list = new StackPanel();
        foreach (var loc in choices)
        {
            var id = loc.Id;
            list.Children.Add(Ux.Wide(Ux.ListItem(loc.DisplayName,
                Ux.Id("pos-location-" + loc.Id), () => session.ChooseLocation(id), id == current)));
        }
        Content = PosSheet.Frame(PosAppStrings.PosShiftChooseLocation, list,
            session.DismissLocationChoice, "pos-location-picker");
    }

    public static void Attach(PosShell shell, TextBlock place)
    {
        var session = shell.Session;
        PosLocationPicker? open = null;
        session.LocationChoice.Changed += choices => DispatcherCompat.BeginInvoke(shell.Dispatcher, () =>
        {
            // Any open sheet is closed before a new one opens. The field is cleared first, so it
            // never refers to a closed sheet.
            if (open != null)
            {
                var stale = open;
                open = null;
                shell.Close(stale);
            }
            // Null or empty choices only close the sheet.
            if (choices == null || choices.Count == 0)
                return;
            open = new PosLocationPicker(session, choices);
            shell.Open(open, "pos-location-picker", SheetPlacement.Center, 420);
        });
        Ux.Styled(place, "Pos.Text.Label");
        AutomationProperties.SetAutomationId(place, "pos-location-chip");
        place.PointerReleased += (_, e) =>
        {
            // When switching isn't allowed the event stays unhandled and passes on.
            if (!session.CanSwitchLocation)
                return;
            e.Handled = true;
            // When the switch can't be offered, a flash takes the sheet's place.
            if (!session.OfferLocationSwitch())
                session.ShowFlash(PosAppStrings.PosShiftChooseLocation);
        };
        place.Cursor = new Cursor(StandardCursorType.Hand);
    }

    /// <summary>The head line's own words — with the caret only when the tap does something.</summary>
    public static string HeadText(PosSession session)
    {
        // With no location, the label and caret show only when a tap can switch. Otherwise the
        // text is empty.
        if (session.CurrentLocation is not { } unit)
            return session.CanSwitchLocation ? PosAppStrings.PosShiftLocationLabel + " ▾" : "";
        return PosAppStrings.AutonomyLocation(unit.DisplayName) + (session.CanSwitchLocation ? " ▾" : "");
    }

    /// <summary>
    /// However the sheet closes, the session's pending choice is dismissed.
    /// </summary>
    public void OnClosed() => _session.DismissLocationChoice();
}
