/*
 * Lists the view state's warnings as one row each, with the minimum target height and its text as
 * the accessible name. Picking a row closes the sheet before the warning is picked, and the frame
 * title shows the count.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Pos.App.Design.ListMode;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;

namespace Garvora.Pos.App.Design.Fit;

/// <summary>
/// Right-side sheet listing the design warnings; picking one closes the sheet and selects it.
/// </summary>
public sealed class PosDesignWarningsSheet : UserControl, IPosSheet
{
    public PosDesignWarningsSheet(PosDesignViewState vs)
    {
        var list = new StackPanel();
        var min = vs.Layout.MinTargetDip;
        foreach (var w in vs.Warnings())
        {
            var text = vs.WarningText(w);
            // The row id is built from the warning's Tail, so each row is addressable.
            var row = Ux.ListItem("⚠ " + text, "pos-dm-warning-" + w.Tail, () =>
            {
                vs.Mode.Shell.Close(this);
                vs.Pick(w);
            });
            row.MinHeight = Math.Max(row.MinHeight, min);
            AutomationProperties.SetName(row, text);
            list.Children.Add(row);
        }
        // The title calls Warnings() again for its count, separate from the loop above.
        Content = PosSheet.Frame(PosAppStrings.DesignModeWarnings(vs.Warnings().Count), list, () => vs.Mode.Shell.Close(this), "pos-dm-warnings-sheet");
    }
}
