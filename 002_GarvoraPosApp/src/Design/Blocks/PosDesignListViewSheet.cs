/*
 * Builds the sheet for one list's design: view, density, visible fields, field order and default
 * sort. It ends with a sample preview and a reset button. Render rebuilds the whole column from
 * PosDesignListViewRules each time it runs, first at construction and then on every change
 * PosDesignBlockSheets.Live reports. The only state kept between rebuilds is whether the
 * field-order editor is expanded (_orderOpen). Picker choices, toggles and the up/down steps all
 * go through PosDesignBlockSheets, which applies each change through the editor. The toast label
 * for those changes is derived from the list's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvora.Pos.App.Screens;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.App.Design.Commands;
using Garvora.Pos.Design.Model;

namespace Garvora.Pos.App.Design.Blocks;

/// <summary>Changes one list: its view, row density, which fields show and in what order, and its default sort. A sample
/// preview and a reset button end the sheet.</summary>
public sealed class PosDesignListViewSheet : UserControl, IPosSheet
{
    /// <summary>Sheet title, followed by the list's name when it has one.</summary>
    internal static string Title(PosDesignEditor ed, string listId)
    {
        // The ticketLines list takes its label from the block strings; other lists are looked up
        // by id. A null or empty name leaves the title bare.
        var list = listId == "ticketLines" ? PosDesignBlockSheets.Strings(ed).ToastList : ed.Names.ListName(listId);
        return string.IsNullOrEmpty(list) ? PosAppStrings.DesignModeListViewTitle : PosAppStrings.DesignModeListViewTitle + " · " + list;
    }

    /// <summary>The views this list's screen supports; the picker offers only these.</summary>
    private static IReadOnlyCollection<string> Supported(string listId) => OrderTakingView.DesignListViews.GetValueOrDefault(listId) ?? Array.Empty<string>();

    private readonly PosDesignEditor _ed;
    private readonly string _list;
    private readonly int _openedAt;
    /// <summary>
    /// Kept in a field because Render discards and recreates every control, so the expanded state
    /// must survive each rebuild.
    /// </summary>
    private bool _orderOpen;
    private readonly StackPanel _col = new();
    private readonly Border _foot = new();

    public PosDesignListViewSheet(PosDesignEditor ed, string listId)
    {
        _ed = ed;
        _list = listId;
        _openedAt = PosDesignBlockSheets.Steps(ed);
        Content = PosSheet.Frame(Title(ed, listId), _col, () => ed.Shell.Close(this), "pos-dm-listview", _foot, scrollBody: true, gateFrame: true);
        Render();
        PosDesignBlockSheets.Live(this, ed, Render);
    }

    private void Render()
    {
        _col.Children.Clear();
        _foot.Child = PosDesignBlockSheets.Footer(_ed, _openedAt);
        var rule = _ed.Rules?.Design;
        if (rule is null) return;
        var st = PosDesignBlockSheets.Strings(_ed);
        var names = _ed.Names;
        var supported = Supported(_list);
        // Resolves the list's current view, limited to the views its screen supports. Null means
        // there is nothing to edit, and the body stays empty.
        var now = PosDesignListViewRules.Now(rule, _list, supported);
        if (now is null) return;
        // For lists other than ticketLines, falls back to the generic list label when the list has
        // no name.
        var toast = _list == "ticketLines" ? st.ToastList : names.ListName(_list) ?? st.ToastList;
        var views = PosDesignListViewRules.Views(_list, now, supported);
        // A view picker with a single option offers no choice, so it is shown only when at least
        // two views are available.
        if (views.Count > 1)
        {
            _col.Children.Add(Ux.Section(PosAppStrings.DesignModeListViewView));
            _col.Children.Add(PosDesignBlockSheets.Choices(_ed, views, "pos-dm-listview-view-", v => v == "list" ? PosAppStrings.DesignModeNamesViewKindList : v, toast));
        }
        _col.Children.Add(Ux.Section(PosAppStrings.DesignModeListViewDensity));
        _col.Children.Add(PosDesignBlockSheets.Choices(_ed, PosDesignListViewRules.Densities(_list, now), "pos-dm-listview-density-", v => names.Density(v) ?? v, toast));
        var fields = PosDesignListViewRules.Fields(_list, now);
        _col.Children.Add(Ux.Section(PosAppStrings.DesignModeListViewFields));
        var strip = new WrapPanel {Margin = new Thickness(0, 2, 0, 8)};
        string FieldLabel(string id) => st.FieldNameOf(id);
        foreach (var f in fields)
        {
            // Required fields are marked with a lock prefix, and their help text says they are
            // required.
            var chip = PosDesignBlockSheets.Toggle(_ed, (f.Required ? "🔒 " : "") + FieldLabel(f.Id), f.On, "pos-dm-listview-field-" + f.Id, f.Toggle, toast);
            if (f.Required) AutomationProperties.SetHelpText(chip, PosAppStrings.DesignModeFlagRequired);
            strip.Children.Add(chip);
        }
        _col.Children.Add(strip);
        var sorts = PosDesignListViewRules.Sorts(_list, now);
        if (sorts.Count > 1)
        {
            _col.Children.Add(Ux.Section(PosAppStrings.DesignModeListViewSort));
            _col.Children.Add(PosDesignBlockSheets.Choices(_ed, sorts, "pos-dm-listview-sort-", s => st.SortName(s), toast));
        }
        // Clicking flips the expanded state and rebuilds the sheet. The rebuild replaces this
        // button, so FocusOrder then finds the new instance and returns focus to it.
        var orderButton = Ux.Button((_orderOpen ? "▾ " : "▸ ") + st.FieldOrder, "pos-dm-listview-field-order", () => { _orderOpen = !_orderOpen; Render(); FocusOrder(); }, ButtonKind.Quiet, true);
        orderButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        orderButton.HorizontalContentAlignment = HorizontalAlignment.Left;
        orderButton.FontWeight = FontWeight.SemiBold;
        orderButton.Margin = new Thickness(0, 0, 0, 4);
        PosDesignBlockSheets.Target(orderButton, _ed);
        AutomationProperties.SetName(orderButton, st.FieldOrder);
        AutomationProperties.SetItemStatus(orderButton, _orderOpen ? "expanded" : "collapsed");
        _col.Children.Add(orderButton);
        // Only fields that are switched on get an order row; hidden fields have no position to
        // change.
        if (_orderOpen)
            foreach (var f in fields.Where(x => x.On))
                _col.Children.Add(OrderRow(f, FieldLabel(f.Id), toast));
        _col.Children.Add(Preview(now, st));
        _col.Children.Add(PosDesignBlockSheets.ResetButton(_ed, "pos-dm-listview-reset", PosDesignListViewRules.Reset(_list), toast));
    }

    /// <summary>Focuses the order button and, while the order editor is open, brings the button and the order rows below
    /// it into view. Deferred until the rows are measured.</summary>
    private void FocusOrder()
    {
        // Posted at Background priority so that it runs after the rebuilt rows have been laid out
        // and their Bounds are valid.
        Dispatcher.UIThread.Post(() =>
        {
            // Looks the button up by automation id, because the instance that was clicked no
            // longer exists after Render.
            if (_col.Children.OfType<Button>().FirstOrDefault(b => AutomationProperties.GetAutomationId(b) == "pos-dm-listview-field-order") is not { } button) return;
            button.Focus(NavigationMethod.Tab);
            if (!_orderOpen) return;
            var i = _col.Children.IndexOf(button);
            // The height to reveal starts at the button and adds each Grid order row that directly
            // follows it, including vertical margins. The sum stops at the first child that is not
            // a Grid.
            var below = button.Bounds.Height;
            for (var j = i + 1; j < _col.Children.Count; j++)
            {
                if (_col.Children[j] is not Grid row) break;
                below += row.Bounds.Height + row.Margin.Top + row.Margin.Bottom;
            }
            // Width is kept at least 1 so the target rectangle is never empty, even before the
            // button has a measured width.
            button.BringIntoView(new Rect(0, 0, Math.Max(1, button.Bounds.Width), below));
        }, DispatcherPriority.Background);
    }

    private Control OrderRow(PosDesignListField f, string name, string toast)
    {
        var row = new Grid {ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), Margin = new Thickness(0, 0, 0, 4)};
        var label = Ux.Text((f.Required ? "🔒 " : "") + name, "Garvora.Text.Body", bold: true);
        label.VerticalAlignment = VerticalAlignment.Center;
        label.Margin = new Thickness(8, 0, 8, 0);
        // The last argument is whether a move exists. The first field has no Up step and the last
        // has no Down step.
        var up = Ux.Button("▲", "pos-dm-listview-field-up-" + f.Id, () => PosDesignBlockSheets.Step(_ed, f.Up, toast), ButtonKind.Quiet, f.Up is not null);
        var down = Ux.Button("▼", "pos-dm-listview-field-down-" + f.Id, () => PosDesignBlockSheets.Step(_ed, f.Down, toast), ButtonKind.Quiet, f.Down is not null);
        AutomationProperties.SetName(up, PosAppStrings.DesignModeActUp + " · " + name);
        AutomationProperties.SetName(down, PosAppStrings.DesignModeActDown + " · " + name);
        // Both arrows are marked as design-mode targets the same way as the order button, with a
        // small gap on their left.
        foreach (var b in new[] {up, down}) { PosDesignBlockSheets.Target(b, _ed); b.Margin = new Thickness(4, 0, 0, 0); }
        Grid.SetColumn(up, 1);
        Grid.SetColumn(down, 2);
        row.Children.Add(label);
        row.Children.Add(up);
        row.Children.Add(down);
        return row;
    }

    /// <summary>Three sample rows in the chosen density. Each row shows the chosen fields in their chosen order.</summary>
    private static Control Preview(PosResolvedListView now, PosDesignBlockStrings st)
    {
        var stack = new StackPanel {Margin = new Thickness(0, 4, 0, 4)};
        // Vertical padding is 2 for compact, 10 for comfortable, and 6 for any other density. A
        // comfortable row therefore gets Thickness(6, 10, 6, 10).
        var pad = now.Density == "compact" ? 2d : now.Density == "comfortable" ? 10d : 6d;
        foreach (var (name, qty, price) in new[] {("A", "1", "10.00"), ("B", "2", "7.50"), ("C", "1", "3.20")})
        {
            // Cells follow the order of now.Fields. Field ids without a sample value show the
            // field's display name.
            var cells = now.Fields.Select(f => f switch
            {
                "name" => st.FieldName + " " + name,
                "qty" => "×" + qty,
                "price" => price,
                "remove" => "✕",
                _ => st.FieldNameOf(f)
            });
            // Example: fields name, qty and price give the row "<name label> A · ×1 · 10.00".
            var line = Ux.Caption(string.Join(" · ", cells));
            var row = new Border {Padding = new Thickness(6, pad, 6, pad), BorderThickness = new Thickness(0, 0, 0, 1), Child = line};
            Ux.Res(row, Border.BorderBrushProperty, "Pos.Divider");
            stack.Children.Add(row);
        }
        return Ux.Group("pos-dm-listview-preview", stack, st.Preview);
    }
}
