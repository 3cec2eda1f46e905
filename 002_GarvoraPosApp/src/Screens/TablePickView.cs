/*
 * Lets the cashier attach a ticket to a table, either from a grid of table chips or from a
 * zoomable plan of one hall. Every choice funnels into Done, which closes the host and hands back
 * the pick, or null for no table. Render rebuilds the whole body from a fresh host model each
 * time. Between rebuilds, the fields _view, _hallIdx and _ordersOf keep the chosen view, the
 * chosen hall and the open multi-order crossroads. The plan's height depends on the window height,
 * so size and attach events re-render when that height drifts more than 24 pixels from the last
 * budgeted one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Taking;

namespace Garvora.Pos.App.Screens;

// Výběr stolu pro učtenku: mřížka štítků stolů nebo zoom/pan nákresu
// restaurace.
public sealed class TablePickView : UserControl, IPosSheet
{
    private readonly Host _host;
    private readonly PosTableFloorTexts _tx;
    private readonly ContentControl _body;
    /// <summary>
    /// The same instance is passed to every FloorBoard that Scheme builds, so whatever it remembers
    /// outlives each rebuild.
    /// </summary>
    private readonly FloorBoard.ViewMemory _floorView = new();
    private PosTablePickView? _view;
    private int? _hallIdx;
    /// <summary>
    /// Element id of the spot whose order crossroads is open; null shows the normal list or plan.
    /// </summary>
    private string? _ordersOf;
    /// <summary>
    /// Once set, Refresh stops rebuilding and Done ignores further taps, so Pick runs at most once.
    /// </summary>
    private bool _done;
    /// <summary>
    /// Starts as NaN, and a difference with NaN never exceeds 24. The size handlers therefore
    /// re-render only after a plan render has recorded a height through ViewportBudget.
    /// </summary>
    private double _budgetWinH = double.NaN;

    internal TablePickView(Host host)
    {
        _host = host;
        _tx = PosTableFloorTexts.For(host.Locale);
        _body = new ContentControl { IsTabStop = false, Focusable = false };
        // Poprvé změřená nebo změněná výška okna spustí přeměření.
        SizeChanged += (_, _) =>
        {
            // Example: the first render budgeted the 768 fallback, then the window measures 900;
            // the difference of 132 exceeds 24, so the plan is rebuilt with the real height.
            if (Math.Abs(WinH() - _budgetWinH) > 24) Render();
        };
        AttachedToVisualTree += (_, _) =>
        {
            if (Math.Abs(WinH() - _budgetWinH) > 24) Render();
        };
        Content = PosSheet.Frame($"🪑 {PosTicketDockTexts.For(host.Locale).TablePick}", _body, host.Close,
            "pos-table-sheet", closeId: "pos-table-close");
        Render();
    }

    public void Refresh()
    {
        if (!_done) Render();
    }

    private void Render()
    {
        var m = _host.Model();
        // Without a scheme the list is forced; otherwise the user's toggle wins over the model's
        // default view.
        var view = !m.HasScheme ? PosTablePickView.List : _view ?? m.DefaultView;
        var col = new StackPanel();

        var modes = new WrapPanel();
        // Shown as selected while the host has no table selected; choosing it picks null.
        modes.Children.Add(Cell(PosAppStrings.PosNoTable,
            _host.SelectedTableId() == null,
            "pos-table-option-none",
            () => Done(null)));
        if (m.HasScheme)
        {
            modes.Children.Add(Toggle("🗺 " + _tx.Scheme, view == PosTablePickView.Plan,
                "pos-table-view-scheme", PosTablePickView.Plan));
            modes.Children.Add(Toggle("☰ " + _tx.List, view == PosTablePickView.List,
                "pos-table-view-list", PosTablePickView.List));
        }
        var cancel = Ux.Button(PosAppStrings.PosCancel, Ux.Id("pos-table-cancel"),
            _host.Close);
        cancel.VerticalAlignment = VerticalAlignment.Top;
        col.Children.Add(Ux.Split(modes, cancel));

        // Zvolený štítek může mezitím někoho přebrat — na rozcestí se znovu
        // nenabízí.
        if (_ordersOf != null
            && m.SpotOf(_ordersOf) is { Orders.Count: > 1 } sel)
        {
            Orders(sel, col);
            _body.Content = col;
            return;
        }
        // Reached when the spot vanished or now has at most one order, so the crossroads is
        // dropped and the normal view is shown.
        _ordersOf = null;

        if (view == PosTablePickView.Plan)
            Scheme(m, col);
        else
            col.Children.Add(List([.. m.Halls
                .SelectMany(h => h.Spots.Values)
                .Select(s => s.Table)
                .DistinctBy(t => t.Id),
                .. m.Unplaced]));
        _body.Content = col;
    }

    private Control Toggle(string text, bool on, string testId, PosTablePickView v) =>
        Cell(text, on, testId, () =>
        {
            _view = v;
            Render();
        }, minWidth: 0);

    private void Scheme(PosTableFloorModel m, StackPanel col)
    {
        // Clamping keeps a remembered hall index usable if the model now has fewer halls than when
        // it was chosen.
        var idx = Math.Clamp(_hallIdx ?? m.StartHall, 0, m.Halls.Count - 1);
        var h = m.Halls[idx];
        if (m.Halls.Count > 1)
        {
            var halls = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };
            for (var i = 0; i < m.Halls.Count; i++)
            {
                // The for variable is shared by all iterations, so the closure needs its own copy;
                // capturing i would select Halls.Count at tap time.
                var k = i;
                halls.Children.Add(Cell(m.Halls[i].Hall.Name, i == idx,
                    "pos-table-floor-hall-" + m.Halls[i].Hall.Id,
                    () =>
                    {
                        _hallIdx = k;
                        Render();
                    }, minWidth: 0));
            }
            col.Children.Add(Ux.Group("pos-table-floor-halls", halls));
        }

        var legend = new WrapPanel();
        foreach (var st in new[]
        {
            TableFloorStatus.Free, TableFloorStatus.Occupied,
            TableFloorStatus.Reserved, TableFloorStatus.ReservationSoon
        })
            legend.Children.Add(FloorBoard.LegendItem(StatusLabel(st), st));
        col.Children.Add(Ux.Group("pos-table-floor-legend", legend));

        // Spots are keyed by ElementId for the board; ToDictionary throws if a hall holds two
        // spots with the same element id.
        var spots = h.Spots.Values.ToDictionary(
            s => s.ElementId,
            s => new FloorPlace(
                PosTableChips.Label(s.Table, s.Busy, _host.Price) + " · "
                    + StatusLabel(s.View.Status)
                    + (s.Badge is { } b ? " · " + b : ""),
                s.View, Selected: s.Selected, OrderLabel: OrderPlate(s)));
        if (h.Empty)
        {
            var none = Ux.Caption(_tx.EmptyHall);
            none.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
            none.Margin = new Thickness(0, 6, 0, 2);
            col.Children.Add(Ux.Group("pos-table-floor-empty", none));
        }

        var plan = new FloorBoard(h.Hall, spots,
            new FloorBoard.Labels(PosAppStrings.TableStatusZoomIn,
                PosAppStrings.TableStatusZoomOut,
                PosAppStrings.TableStatusFitAll,
                PosAppStrings.TableStatusKindBar,
                PosAppStrings.TableStatusKindKitchen),
            _floorView,
            el => Tap(m, el),
            _ => { },
            ViewportBudget(m.Halls.Count > 1, FloorAreas.IsMultiArea(h.Hall), m.Unplaced.Count > 0)
                - (h.Empty ? 44 : 0),
            onOrderTap: el => TapOrder(m, el));
        var group = Ux.Group("pos-table-floor-plan", plan, h.Hall.Name);
        group.Margin = new Thickness(0, 6, 0, 6);
        col.Children.Add(group);

        if (m.Unplaced.Count > 0)
        {
            var unplaced = new WrapPanel();
            var lead = Ux.Caption(_tx.NotOnScheme + ":");
            lead.VerticalAlignment = VerticalAlignment.Center;
            lead.Margin = new Thickness(0, 0, 8, 8);
            unplaced.Children.Add(lead);
            foreach (var t in m.Unplaced)
                unplaced.Children.Add(TableChip(t, 48, 72));
            var scroll = new ScrollViewer
            {
                Content = unplaced,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 116
            };
            col.Children.Add(Ux.Group("pos-table-floor-unplaced", scroll, _tx.NotOnScheme));
        }
    }

    // Odznak stolu a celková částka jeho objednávek.
    private string? OrderPlate(PosTableFloorSpot s)
    {
        if (s.Badge is not { } b) return null;
        // The badge is followed by the sum of every order's TotalAmount, formatted by the host's
        // Price callback.
        return b + " · " + _host.Price(s.Orders.Sum(o => o.TotalAmount));
    }

    // Klepnutí na objednávky u stolu: buď rovnou výběr, nebo při více
    // objednávkách rozcestí.
    private void TapOrder(PosTableFloorModel m, FloorElement el)
    {
        var spot = m.SpotOf(el.Id);
        if (spot == null) return;
        // If the floor logic resolves the tap directly, the pick is final. With several orders a
        // crossroads opens instead. With one or no order and no pick, the tap does nothing.
        if (PosTableFloor.TapOrders(spot) is { } pick)
        {
            Done(pick);
            return;
        }
        if (spot.Orders.Count > 1)
        {
            _ordersOf = spot.ElementId;
            Render();
        }
    }

    private void Orders(PosTableFloorSpot spot, StackPanel col)
    {
        // The table name fills the first placeholder of the localized template; invariant culture
        // keeps the formatting locale-neutral.
        var head = Ux.Caption(string.Format(CultureInfo.InvariantCulture,
            _tx.OrdersOfTable, spot.Table.Name));
        head.Margin = new Thickness(0, 8, 0, 6);
        col.Children.Add(head);

        var grid = Ux.Wrap();
        foreach (var o in spot.Orders)
        {
            grid.Children.Add(Cell(
                PosTableFloor.OrderLabel(o.OrderNumber, o.OrderId) + " · " + _host.Price(o.TotalAmount),
                false, "pos-table-floor-order-option-" + o.OrderId,
                () => Done(PosTableFloor.PickOrder(spot, o))));
        }
        grid.Children.Add(Cell("← " + _tx.Back, false, "pos-table-floor-orders-back", () =>
        {
            _ordersOf = null;
            Render();
        }));
        col.Children.Add(Ux.Group("pos-table-floor-orders", grid));
    }

    // Výška plátna se bere ze skutečné výšky okna; dokud okno není změřené,
    // platí výchozí údaj.
    private double WinH()
    {
        var h = TopLevel.GetTopLevel(this)?.Bounds.Height;
        if (h is > 0) return h.Value;
        // Fallback until the top level has a positive measured height; the size handlers then
        // correct it.
        return 768;
    }

    // Rozpočet rozvržení: z výšky okna se odečtou pruhy nad a pod plátnem.
    private double ViewportBudget(bool halls, bool areas, bool unplaced)
    {
        // The height used is stored so the SizeChanged and AttachedToVisualTree handlers can tell
        // when it is stale.
        var winH = _budgetWinH = WinH();
        // Example: several halls and unplaced tables, no areas, window 900. The overhead is
        // 234+58+66+16 = 374, giving a 526 budget. A 500-pixel window with all three bars yields
        // 70, which is raised to 220.
        var overhead = 234 + (halls ? 58 : 0) + (areas ? 56 : 0) + (unplaced ? 66 : 0) + 16;
        return Math.Max(220, winH - overhead);
    }

    private void Tap(PosTableFloorModel m, FloorElement el)
    {
        // A null result leaves the sheet open so the user can tap again.
        if (PosTableFloor.TapElement(m, el.Id, _host.TicketLines(), _host.Appending()) is { } pick)
            Done(pick);
    }

    private Control List(IReadOnlyList<TableCode> tables)
    {
        var grid = Ux.Wrap();
        foreach (var t in tables)
            grid.Children.Add(TableChip(t, 64));
        var scroll = new ScrollViewer
        {
            Content = grid,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 8, 0, 0)
        };
        return Ux.Group("pos-table-list", scroll);
    }

    private Control TableChip(TableCode t, double minHeight, double minWidth = 132)
    {
        // The table's open bill, if any, feeds both the chip label and the tap logic.
        var bill = PosTableChips.BusyBill(_host.Bills(), t);
        // Ids are compared ignoring case when marking the currently selected chip.
        var selected = string.Equals(_host.SelectedTableId(), t.Id, StringComparison.OrdinalIgnoreCase);
        return Cell(PosTableChips.Label(t, bill, _host.Price), selected,
            "pos-table-option-" + t.Id,
            () => Done(PosTableFloor.Tap(t, bill, _host.TicketLines(), _host.Appending())),
            minWidth, minHeight);
    }

    private Control Cell(string text, bool selected, string testId, Action act,
        double minWidth = 132, double minHeight = 64)
    {
        var chip = Ux.Chip(text, selected, testId, act);
        // Any smaller requested height is raised to 48.
        chip.MinHeight = Math.Max(48, minHeight);
        chip.MinWidth = minWidth;
        chip.Margin = new Thickness(0, 0, 8, 8);
        return chip;
    }

    private void Done(PosTablePick? pick)
    {
        if (_done) return;
        // The flag is set before Close and Pick, so a Refresh or tap reached while they run is
        // ignored.
        _done = true;
        _host.Close();
        _host.Pick(pick);
    }

    /// <summary>
    /// Any status without its own case falls back to the Free label.
    /// </summary>
    private static string StatusLabel(TableFloorStatus s) => s switch
    {
        TableFloorStatus.Occupied => PosAppStrings.PosHallSchemeLegendOccupied,
        TableFloorStatus.Reserved => PosAppStrings.PosHallSchemeLegendReserved,
        TableFloorStatus.ReservationSoon => PosAppStrings.TableStatusReservationSoon,
        _ => PosAppStrings.PosHallSchemeLegendFree
    };

    /// <summary>
    /// Callbacks supplied by the owner; Model and the other getters are called on each render or
    /// tap, so they reflect the current state.
    /// </summary>
    internal sealed record Host(
        Func<PosTableFloorModel> Model,
        Func<IReadOnlyList<OrderSummary>> Bills,
        Func<double, string> Price,
        Func<int> TicketLines,
        Func<bool> Appending,
        Func<string?> SelectedTableId,
        Action<PosTablePick?> Pick,
        Action Close,
        string Locale);
}
