using Avalonia.Automation;
using Avalonia.Controls;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Host;

namespace Garvora.Pos.App.Screens;

/// <summary>THE workspace switcher (hall or bar): a small sheet with one button per switchable workspace, the current one shown as primary. Picking another workspace
/// closes the sheet and selects it for the location; picking the current one only closes the sheet.</summary>
public sealed class PosWorkspaceSheet : UserControl, IPosSheet
{
    private PosWorkspaceSheet(PosShell shell, string locationId, PosActiveWorkspace active)
    {
        var options = new StackPanel();
        foreach (var w in active.Switchable)
        {
            var id = w.Id;
            // Fixed when the sheet is built. The primary highlight shows the workspace active at
            // opening, not any later change.
            var current = active.Workspace?.Id == id;
            var button = Ux.Button(w.Label, Ux.Id($"pos-workspace-option-{id}"), () =>
            {
                // The sheet closes before the selection. Picking the current workspace only closes
                // it.
                shell.Close(this);
                if (!current) shell.Session.SelectWorkspace(locationId, id);
            }, current ? ButtonKind.Primary : ButtonKind.Normal, true);
            button.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left;
            Ux.Res(button, MinHeightProperty, "Pos.Size.Target");
            button.Margin = new(0, 0, 0, 8);
            options.Children.Add(button);
        }
        var hint = Ux.Caption(PosAppStrings.WinWorkspaceHint);
        hint.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        hint.Margin = new(0, 4, 0, 0);
        options.Children.Add(hint);

        Content = PosSheet.Frame(PosAppStrings.WinWorkspaceChoose, options,
            () => shell.Close(this), content: "pos-workspace-sheet");
        AutomationProperties.SetName(this, PosAppStrings.WinWorkspaceTitle);
    }

    // The location being taken for (or else the session's current location) with its active workspace when switching is allowed — null otherwise.
    public static (string LocationId, PosActiveWorkspace Active)? Current(PosShell shell)
    {
        var taking = shell.Session.Controller.Taking.Value;
        // While an order is being taken, its location wins. If that workspace cannot switch, the
        // result is null with no fallback to the session's location.
        if (taking.Active && taking.Location?.Id is { } taken)
            return taking.View.Workspace is { CanSwitch: true } k ? (taken, k) : null;
        var id = shell.Session.CurrentLocation?.Id;
        // Otherwise the session's current location is used, and only if its view has a switchable
        // workspace.
        if (id != null && shell.Session.Controller.ViewFor(id) is { Workspace: { CanSwitch: true } w })
            return (id, w);
        return null;
    }

    /// <summary>OPEN the switcher sheet when there is a workspace to switch.</summary>
    public static void Open(PosShell shell)
    {
        // Nothing opens when there is no switchable workspace.
        if (Current(shell) is not { } current) return;
        shell.Open(new PosWorkspaceSheet(shell, current.LocationId, current.Active), "pos-workspace", SheetPlacement.Right, 380);
    }
}
