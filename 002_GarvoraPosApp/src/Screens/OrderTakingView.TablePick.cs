using Avalonia.Controls;
using Garvora.Orders.Hall;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView
{
    // Copied unchanged from the left-out OrderTakingView.52.cs: .TicketHeader and .TicketBlocks call it and no
    // built piece had it. The nested picker host in .Pickers was renamed TablePickHost, since a type and a method
    // of one class cannot share the name.

    /// <summary>Table picker — a horizontal, scrolling chip bar.</summary>
    private Control TablePicker()
    {
        StackPanel row = Ux.Row(Ux.Chip(PosAppStrings.PosNoTable, _ui.Table == null,
            null, () => Ctl.SelectTable(null)));
        foreach (TableCode t in _ui.AvailableTables)
            row.Children.Add(Ux.Chip(t.Name, _ui.Table?.Id == t.Id,
                null, () => Ctl.SelectTable(t)));
        return HScroll(row);
    }
}
