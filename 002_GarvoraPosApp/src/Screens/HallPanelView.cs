/*
 * Builds the hall sheet with three tabs: a floor plan coloured by table state, a reservation list
 * with an inline create form, and a list of active waiter calls. Everything it shows is read from
 * the shell session, either the hall controller's state snapshot or the monitor's orders feed. Any
 * controller event, order update or local click ends in Render, which clears the body and rebuilds
 * the current tab from scratch. Only the hall index, the selected table, the show-past toggle and
 * the form-open flag survive between renders. The reservation form is created once and moved into
 * each new tree.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Orders.Logic;
using Garvora.Orders.State;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Hall;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// Panel zalu (T3): plán stolů se stavem (1:8), rezervace (1:9) a volání
/// k odbavení (1:10) — mirror mobilního <c>HallPanel</c> (taby Schéma /
/// Rezervace / Volání).
/// <para>
/// Čtení jde výhradně ze shellového <see cref="PosMonitorController"/>
/// (jeden živý <c>myOrders</c> feed, soft škála) — controller žádný
/// vnitřní feed neotevírá (jinak by byly dva).
/// </para>
/// </summary>
public sealed class HallPanelView : UserControl, IPosSheet
{
    /// <summary>
    /// Size of one floor-plan grid cell in pixels. Element positions and sizes are in cells, so an
    /// element at X=3 is placed 3*36+2 = 110 px from the left.
    /// </summary>
    private const double Cell = 36;

    private readonly PosShell _shell;
    /// <summary>
    /// Hall controller from the session. Its State.Value is the snapshot read through S, and its
    /// async methods carry out the reservation and call actions.
    /// </summary>
    private readonly HallPanelController _hall;
    private readonly StackPanel _body = new();
    /// <summary>
    /// Built once in the constructor, so the typed values persist while the form is detached and
    /// re-attached across renders.
    /// </summary>
    private readonly ReservationForm _form;

    /// <summary>
    /// Index of the hall shown on the Schema tab. Scheme clamps it on every render, so a floor plan
    /// that has lost halls cannot leave it out of range.
    /// </summary>
    private int _hallIdx;
    /// <summary>
    /// Table whose popover is open. It is cleared by OnBack, by the popover's close and action
    /// buttons, by SetTab, and by switching halls.
    /// </summary>
    private FloorElement? _selected;
    private bool _showPast;
    /// <summary>
    /// Whether the reservation form is shown. The flag outlives tab switches, and both OnBack and
    /// OnEnter check it.
    /// </summary>
    private bool _formOpen;

    public HallPanelView(PosShell shell)
    {
        _shell = shell;
        _hall = shell.Session.Hall;
        // The form keeps a back-reference to this view. It uses it to read state and the venue
        // zone, and to close itself by clearing _formOpen and calling Render.
        _form = new ReservationForm(this);

        Content = PosSheet.Frame("🗺 " + PosAppStrings.PosHallPanelTitle, _body,
            () => shell.Close(this), id: "hall-panel-sheet");
        // Subscriptions are made on Loaded and removed on Unloaded as a pair. A sheet that has
        // left the tree therefore stops rebuilding, and handlers are never registered twice for
        // one load.
        Loaded += (_, _) =>
        {
            _hall.State.Changed += OnState;
            shell.Session.Monitor.OrdersChanged += OnOrders;
            Render();
        };
        Unloaded += (_, _) =>
        {
            _hall.State.Changed -= OnState;
            shell.Session.Monitor.OrdersChanged -= OnOrders;
        };
    }

    /// <summary>
    /// Controller events can arrive from any thread, so the rebuild is posted to the UI dispatcher.
    /// </summary>
    private void OnState(HallPanelUiState _) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(Render);

    private void OnOrders(OrdersUi _) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Order updates are ignored while the Reservations tab is open. That view does not use
            // orders, and skipping the rebuild keeps its table pickers from being recreated under
            // the user.
            if (_hall.State.Value.Tab != HallTab.Reservations) Render();
        });

    // --------- IPosSheet (1:11) ---------

    public bool OnBack()
    {
        // Back closes the popover first and then the form. It returns false only when neither is
        // open, which leaves the back action to the caller.
        if (_selected != null) { _selected = null; Render(); return true; }
        if (_formOpen) { _formOpen = false; Render(); return true; }
        return false;
    }

    public bool OnEnter()
    {
        // Enter submits only when the form is open on the Reservations tab. The return value
        // reports Enter as handled whenever the form is open.
        if (_formOpen && _hall.State.Value.Tab == HallTab.Reservations)
            _ = _form.SubmitAsync();
        return _formOpen;
    }

    /// <summary>
    /// Reads the controller's current snapshot on every access. Render copies it once into a local
    /// so that one pass sees consistent values.
    /// </summary>
    private HallPanelUiState S => _hall.State.Value;

    // ---------------- stav / volání ----------------

    private List<OrderSummary> LocationOrders() =>
        _shell.Session.Monitor.Orders.Orders
            .Where(o => o.LocationId == S.LocationId).ToList();

    /// <summary>
    /// A call counts only when its order is flagged and HallLogic still treats it as valid at the
    /// given time. Both the tab badge and the Calls tab use this list.
    /// </summary>
    private List<OrderSummary> ActiveCalls(long now) =>
        LocationOrders()
            .Where(o => o.WaiterCallActive &&
                        OrderDisplay.IsWaiterCallValid(now, o)).ToList();

    // ---------------- kreslení ----------------

    private void Render()
    {
        // The state snapshot and the clock are taken once, so the badge, the table statuses and
        // the reservation filter all agree within one render.
        var s = S;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The form's root still sits in the previous render's tree. An Avalonia control can have
        // only one parent, so it must be detached before it is added to the new stack.
        Detach(_form.Root);
        _body.Children.Clear();

        // A controller error shows as a red banner. Its button calls ClearError, and the banner
        // disappears on the next render.
        if (s.Error is { } err)
        {
            var ack = Ux.Button(PosAppStrings.PosCancel, null, _hall.ClearError,
                ButtonKind.Normal, wide: true);
            var banner = Ux.Split(Ux.Text(err, "Garvora.Text.Caption", Ux.Rgb(0xB91C1C), wrap: true), ack);
            banner.Margin = new Thickness(0, 0, 0, 8);
            _body.Children.Add(banner);
        }

        // The retry banner and the data-freshness note are exclusive. Freshness is shown only when
        // the last load did not fail.
        if (s.LoadFailed)
        {
            var text = Ux.Text(PosAppStrings.SyncLoadFailed, "Garvora.Text.Caption",
                Ux.Rgb(0xB91C1C), wrap: true);
            var retry = Ux.Button(PosAppStrings.PosOnlineRetry, null,
                () => _ = _hall.RefreshAsync(_shell.Session.Life), ButtonKind.Normal, wide: true);
            var group = Ux.Group("hall-load-failed", Ux.Split(text, retry), PosAppStrings.SyncLoadFailed);
            group.Margin = new Thickness(0, 0, 0, 8);
            _body.Children.Add(group);
        }
        else if (s.CopyAtMs is { } resolved)
        {
            var copy = Ux.CopyFrom(resolved);
            var group = Ux.Group("hall-copy-freshness", Ux.Caption(copy), copy);
            group.Margin = new Thickness(0, 0, 0, 8);
            _body.Children.Add(group);
        }

        // The call count is computed here for the Calls badge, so the badge can be non-zero on any
        // tab.
        var callCount = ActiveCalls(now).Count;
        var tabs = new WrapPanel();
        tabs.Children.Add(Ux.Chip(PosAppStrings.PosHallTabScheme, s.Tab == HallTab.Schema,
            Ux.Id("pos-hall-tab-scheme"), () => SetTab(HallTab.Schema)));
        // Tab labels carry counts through Badge. Pending reservations come from the controller
        // state, and active calls from the orders feed.
        tabs.Children.Add(Ux.Chip(
            Badge(PosAppStrings.PosHallTabReservations, s.PendingReservationsCount),
            s.Tab == HallTab.Reservations, Ux.Id("pos-hall-tab-reservations"),
            () => SetTab(HallTab.Reservations)));
        tabs.Children.Add(Ux.Chip(Badge(PosAppStrings.PosHallTabCalls, callCount),
            s.Tab == HallTab.Calls, Ux.Id("pos-hall-tab-calls"), () => SetTab(HallTab.Calls)));
        _body.Children.Add(tabs);

        // The indeterminate bar sits above the tab content while a load is running. The stale
        // content stays visible underneath.
        if (s.Loading)
        {
            var bar = new ProgressBar { IsIndeterminate = true };
            bar.Height = 4;
            bar.Margin = new Thickness(0, 4, 0, 8);
            _body.Children.Add(bar);
        }

        // Any tab value other than Schema or Calls falls through to the reservation view.
        _body.Children.Add(s.Tab switch
        {
            HallTab.Schema => Scheme(s, now),
            HallTab.Calls => CallsView(now),
            _ => ReservationsView(s, now),
        });
    }

    /// <summary>
    /// Appends a count only when it is positive. Calls with 3 gives "Calls (3)", and with 0 gives
    /// just "Calls".
    /// </summary>
    private static string Badge(string label, int count) =>
        count > 0 ? $"{label} ({count})" : label;

    private void SetTab(HallTab tab)
    {
        // The selection is cleared so that an open popover does not come back when the user
        // returns to Schema.
        _selected = null;
        _hall.SetTab(tab);
    }

    // ---------------- Schéma ----------------

    private Control Scheme(HallPanelUiState s, long now)
    {
        // A missing floor plan counts as zero halls.
        var halls = s.Floorplan?.Halls ?? [];
        // Only elements with a table code can show a status or be tapped. All other elements are
        // drawn as plain shapes.
        var bindable = (FloorElement e) => e.IsBindable && !string.IsNullOrEmpty(e.CodeId);
        // Returns early when no hall has a bindable element. This also guarantees at least one
        // hall before the clamp, because Math.Clamp throws when max (Count-1) is below min.
        if (!halls.Any(h => h.Elements.Any(bindable)))
        {
            var empty = Ux.Muted(PosAppStrings.PosHallSchemeEmpty);
            empty.Margin = new Thickness(0, 24, 0, 24);
            return Ux.Group("pos-hall-scheme-empty", empty, PosAppStrings.PosHallSchemeEmpty);
        }
        // With 2 halls and a stored index of 2, the clamp gives 1, the last hall.
        _hallIdx = Math.Clamp(_hallIdx, 0, halls.Count - 1);
        var hall = halls[_hallIdx];

        var stack = new StackPanel();
        // The hall switcher appears only with several halls. Choosing one changes local state
        // only, so it closes any popover and renders directly.
        if (halls.Count > 1)
        {
            var row = new WrapPanel();
            for (var i = 0; i < halls.Count; i++)
            {
                var idx = i;
                row.Children.Add(Ux.Chip(halls[i].Name, i == _hallIdx, null,
                    () => { _hallIdx = idx; _selected = null; Render(); }));
            }
            stack.Children.Add(row);
        }

        // The legend colours must match the status colours in Table and the ready border colour.
        stack.Children.Add(Ux.Wrap(
            Legend(PosAppStrings.PosHallSchemeLegendFree, 0x94A3B8),
            Legend(PosAppStrings.PosHallSchemeLegendOccupied, 0x2563EB),
            Legend(PosAppStrings.PosHallSchemeLegendReserved, 0xD97706),
            Legend(PosAppStrings.PosHallSchemeLegendCall, 0xDC2626),
            Legend("✓ " + PosAppStrings.PosHallSchemeLegendReady, 0x10B981)));

        // přítomnost + stavy (pure)
        var locOrders = LocationOrders();
        // Closed orders are dropped first, so presence, calls and the popover's order all come
        // from open orders only.
        var openOrders = locOrders.Where(o => HallLogic.IsOpenOrderStatus(o.Status)).ToList();
        // QR codes of open orders with an active waiter call. TableStatuses uses them to mark
        // tables as called.
        var openCall = openOrders
            .Where(o => o.WaiterCallActive && !string.IsNullOrEmpty(o.QrCode))
            .Select(o => o.QrCode!).ToHashSet();
        // A one-hall plan is passed, so statuses are computed only for the hall being drawn.
        var fp = new LocationFloorPlan { Halls = [hall] };
        // Statuses are keyed by element id for lookup per tile. An element with no entry is
        // treated as free.
        var byEl = HallLogic.TableStatuses(fp, openOrders, s.Reservations, openCall, now)
            .ToDictionary(x => x.ElementId);
        // When several open orders share a QR code, the last one in feed order is used for the
        // ready check.
        var byCode = openOrders.Where(o => !string.IsNullOrEmpty(o.QrCode))
            .GroupBy(o => o.QrCode!).ToDictionary(g => g.Key, g => g.Last());

        // The canvas spans the hall grid with at least one cell per side. A 10 by 6 hall gives 360
        // by 216 px.
        var canvas = new Canvas
        {
            Width = Math.Max(1, hall.Width) * Cell,
            Height = Math.Max(1, hall.Height) * Cell,
        };
        // povrch plánu + vlastní prvky postaveny ze shellových theme tokenů (1:8b)
        Ux.Res(canvas, Panel.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        foreach (var el in hall.Elements)
        {
            Control tile;
            // A non-bindable element becomes a translucent grey rectangle with no name or click
            // handler.
            if (!el.IsBindable || string.IsNullOrEmpty(el.CodeId))
            {
                tile = new Avalonia.Controls.Shapes.Rectangle
                {
                    Fill = Ux.Rgb(0x9CA3AF, 0.35), RadiusX = 4, RadiusY = 4,
                };
            }
            else
            {
                tile = Table(el, byEl.GetValueOrDefault(el.Id), byCode, s.TableWaiters);
            }
            // Subtracting 4 px together with the +2 px offset below leaves a 2 px gap on every
            // side. A 2-cell-wide element is 68 px wide.
            tile.Width = Math.Max(1, el.W) * Cell - 4;
            tile.Height = Math.Max(1, el.H) * Cell - 4;
            // Rotation is applied only when it is set and non-zero, so unrotated tiles get no
            // transform.
            if (el.Rotation is { } rot && rot != 0)
                tile.RenderTransform = new RotateTransform(rot);
            // pozice v Canvasu (stejný vzorec jako mobil: X*C + 2)
            Canvas.SetLeft(tile, el.X * Cell + 2);
            Canvas.SetTop(tile, el.Y * Cell + 2);
            canvas.Children.Add(tile);
        }

        // Uniform škála plán zobrazí celý; zvětšovat se nebude.
        var viewbox = new Viewbox
        {
            Child = canvas,
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        var framed = Ux.Group("pos-hall-scheme-plan", viewbox, hall.Name);
        framed.Margin = new Thickness(0, 8, 0, 8);
        stack.Children.Add(framed);

        // The popover is added only when the selected element is among the elements of the hall
        // being drawn. A selection from another hall is not shown.
        if (_selected is { } sel && hall.Elements.Contains(sel))
            stack.Children.Add(Popover(sel, byEl.GetValueOrDefault(sel.Id), openOrders, s));
        return Ux.Group("pos-hall-scheme-canvas", stack, PosAppStrings.PosHallTabScheme);
    }

    /// <summary>
    /// Stůl jako role-button (shared <see cref="Ux.CardButton"/> = mobil theme+testID) —
    /// klik = <c>onPress</c> v mobilu. Zaneprázdněný stůl má nadpis/osobu/akci v jednom.
    /// </summary>
    private Control Table(FloorElement el, TableStatusInfo? st,
        Dictionary<string, OrderSummary> byCode, TableWaitersFile waiters)
    {
        // Free, unknown and missing statuses all fall to the grey free colour.
        uint bg = st?.Status switch
        {
            TableStatus.Occupied => 0x2563EB,
            TableStatus.Reserved => 0xD97706,
            TableStatus.Called => 0xDC2626,
            _ => 0x94A3B8, // free
        };
        var name = TableName(el);
        // The ready mark needs an occupied or called table, an open order for its code, and
        // HallLogic agreeing the order is fully ready. A ready tile gets a check mark and a green
        // border 3 px thick.
        var ready = st?.Status is TableStatus.Occupied or TableStatus.Called
                    && el.CodeId is { } c && byCode.TryGetValue(c, out var ord)
                    && HallLogic.IsOrderFullyReady(ord);
        var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(new TextBlock
        {
            Text = (ready ? "✓ " : "") + name, Foreground = Brushes.White,
            FontWeight = FontWeight.SemiBold, TextAlignment = TextAlignment.Center,
        });
        // Waiter initials are added only when the table code has an assignment with a name that
        // yields at least one initial.
        if (el.CodeId is { } waiterCode
            && waiters.Assignments.GetValueOrDefault(waiterCode)?.Name is { } waiter
            && Initials(waiter) is { Length: > 0 } initials)
            content.Children.Add(new TextBlock
            {
                Text = initials, Foreground = Brushes.White,
                FontSize = 11, TextAlignment = TextAlignment.Center,
            });
        // A free table with no order-taking screen available cannot do anything. It becomes a
        // plain border that carries its name for screen readers instead of a button.
        if ((st == null || st.Status == TableStatus.Free) && _shell.Taking == null)
        {
            // uniform read-only tile with accessible name (screen reader)
            var content2 = new Border
            {
                Child = content, Background = Ux.Rgb(bg, 0.85),
                CornerRadius = new CornerRadius(el.Shape == "round" ? 999 : 8),
            };
            AutomationProperties.SetName(content2, name);
            return content2;
        }
        // All other tiles are buttons that lead to TapTable. Their border is green when the order
        // is ready, and the fill uses the status colour.
        var tile = Ux.CardButton(content, null, name,
            () => TapTable(el, st), Ux.Rgb(ready ? 0x10B981 : bg), Ux.Rgb(bg, 0.85),
            ready ? 3 : 1);
        // Padding and minimum sizes are cleared so the button takes exactly the tile size set by
        // the caller.
        tile.Padding = new Thickness(0);
        tile.MinHeight = 0;
        tile.MinWidth = 0;
        return tile;
    }

    /// <summary>
    /// The name comes from the element label, then the matching table code's name, then the generic
    /// table string.
    /// </summary>
    private string TableName(FloorElement el) =>
        el.Label ?? S.TableCodes.FirstOrDefault(c => c.Id == el.CodeId)?.Name
        ?? PosAppStrings.PosHallRsvTable;

    /// <summary>
    /// Takes the first letter of at most two words, ignoring extra spaces. "first second third"
    /// gives "FS", and a blank name gives an empty string.
    /// </summary>
    private static string Initials(string name) =>
        string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Take(2).Select(p => char.ToUpperInvariant(p[0])));

    /// <summary>
    /// A tile without a code does nothing. A free table starts an order at once, and any other
    /// status opens the popover.
    /// </summary>
    private void TapTable(FloorElement el, TableStatusInfo? st)
    {
        var code = el.CodeId;
        if (code == null) return;
        if (st == null || st.Status == TableStatus.Free)
        {
            StartAt(code, TableName(el));
            return;
        }
        _selected = el;
        Render();
    }

    private Control Popover(FloorElement el, TableStatusInfo? info,
        List<OrderSummary> openOrders, HallPanelUiState s)
    {
        var stack = new StackPanel();
        var close = Ux.IconButton("\uE711", PosAppStrings.PosCancel, null, () => { _selected = null; Render(); });
        stack.Children.Add(Ux.Split(
            Ux.Text("🪑 " + TableName(el), "Garvora.Text.Body", bold: true), close));

        // The popover shows an order only if the status's order id matches a currently open order.
        // Otherwise it offers reservation or start actions.
        var orderId = info?.OrderId;
        var order = orderId == null ? null : openOrders.FirstOrDefault(o => o.OrderId == orderId);
        if (order != null)
            stack.Children.Add(Ux.Split(
                Ux.Caption($"#{order.OrderNumber}"),
                Ux.Text(Ux.Price(order.TotalAmount, _shell.Session.CurrencyOf(order.LocationId)),
                    "Garvora.Text.Body", bold: true)));
        var rid = info?.ReservationId;
        var rsv = rid == null ? null : s.Reservations.FirstOrDefault(r => r.Id == rid);
        if (rsv != null)
            stack.Children.Add(Ux.Caption($"{Hm(rsv.Start)} · {rsv.Name} · {rsv.PartySize} {PosAppStrings.PosHallRsvGuests}"));

        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Taking is read once, and every action below is offered only when order taking is
        // available, except seating a reservation.
        var taking = _shell.Taking;
        if (order != null)
        {
            if (taking != null)
                actions.Children.Add(Spaced(Ux.Button(PosAppStrings.PosHallRsvOpenTicket,
                    Ux.Id("pos-hall-scheme-popover-open"), () =>
                    {
                        _selected = null;
                        // Opens the existing ticket, then closes this sheet.
                        taking.OpenOrder(order);
                        _shell.Close(this);
                    }, ButtonKind.Primary, wide: true)));
        }
        else
        {
            if (rsv != null)
                actions.Children.Add(Spaced(Ux.Button(PosAppStrings.PosHallRsvActionSeat,
                    Ux.Id("pos-hall-scheme-popover-seat"), () =>
                    {
                        _selected = null;
                        // Seating runs in the background without being awaited. With a table code,
                        // StartAt then opens an order there; without one, the view only re-renders
                        // to drop the popover.
                        _ = _hall.SeatReservationAsync(rsv, _shell.Session.Life);
                        if (el.CodeId is { } code) StartAt(code, TableName(el));
                        else Render();
                    }, ButtonKind.Primary, wide: true)));
            if (taking != null && el.CodeId is { } cd)
                actions.Children.Add(Spaced(Ux.Button(PosAppStrings.PosHallSchemeStartOrder,
                    Ux.Id("pos-hall-scheme-popover-start"), () =>
                    {
                        _selected = null;
                        StartAt(cd, TableName(el));
                    }, wide: true)));
        }
        // An empty action row is not added, so a popover with nothing to do shows only its
        // details.
        if (actions.Children.Count > 0) stack.Children.Add(actions);

        var pop = new Border
        {
            Child = stack, Padding = new Thickness(12),
            CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 4, 0, 0),
        };
        Ux.Res(pop, Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        Ux.Res(pop, Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        return Ux.Group("pos-hall-scheme-popover", pop, TableName(el));
    }

    private void StartAt(string codeId, string name)
    {
        // Does nothing when there is no order-taking screen, so the sheet stays open.
        var taking = _shell.Taking;
        if (taking == null) return;
        var loc = S.LocationId;
        // Uses the known table code when there is one. Otherwise it builds a minimal code from the
        // id and display name, with an empty location when none is set.
        var code = S.TableCodes.FirstOrDefault(c => c.Id == codeId)
                   ?? new TableCode(codeId, name, loc ?? "", false, "percentage", 0);
        taking.StartOrderAt(code, loc);
        // Closes the sheet only after the order has been started at the table.
        _shell.Close(this);
    }

    private static Control Legend(string text, uint rgb)
    {
        var row = Ux.Row(new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 10, Height = 10, Fill = Ux.Rgb(rgb),
            Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center,
        }, Ux.Caption(text));
        // The right margin spaces legend entries apart when they wrap.
        row.Margin = new Thickness(0, 4, 12, 4);
        return row;
    }

    private static Control Spaced(Control e)
    {
        // Sets a margin in place and returns the same control, so it can wrap a control inline.
        e.Margin = new Thickness(0, 0, 8, 6);
        return e;
    }

    // ---------------- Rezervace ----------------

    // Часы и дни броней — по поясу точки, как на таймлайне, а не по поясу компьютера.
    private TimeZoneInfo Zone => Garvora.Pos.Hall.Timeline.ReservationTimeline.ZoneOf(_shell.Session.CurrentLocation);

    /// <summary>
    /// Gives the venue-local clock time of an ISO start, or an empty string when the value cannot
    /// be parsed.
    /// </summary>
    private string Hm(string iso) =>
        HallLogic.ParseIsoMillis(iso) is { } ms ? Garvora.Pos.Hall.Timeline.ReservationTimeline.Clock(ms, Zone) : "";

    private string DayTime(string iso)
    {
        // An unparsable start is shown raw instead of being dropped.
        if (HallLogic.ParseIsoMillis(iso) is not { } ms) return iso;
        var local = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), Zone);
        // A start on the venue's current date shows the "today" word. Other days show as
        // day.month, followed by HH:mm.
        var day = local.Date == TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Zone).Date ? PosAppStrings.PosHallRsvToday
            : local.ToString("dd.MM", System.Globalization.CultureInfo.InvariantCulture);
        return day + " " + local.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }

    private Control ReservationsView(HallPanelUiState s, long now)
    {
        var stack = new StackPanel();
        var head = new DockPanel { Margin = new Thickness(0, 4, 0, 8) };
        // The show-past toggle only flips the local flag, so it affects this view alone.
        var past = Ux.Chip(PosAppStrings.PosHallRsvShowPast, _showPast,
            Ux.Id("pos-hall-rsv-show-past"), () => { _showPast = !_showPast; Render(); });
        DockPanel.SetDock(past, Dock.Right);
        head.Children.Add(past);
        // The button toggles the form. Fields are reset only when it opens, so every new
        // reservation starts from defaults.
        var addBtn = Ux.Button("＋ " + PosAppStrings.PosHallRsvNew, Ux.Id("pos-hall-rsv-new"), () =>
        {
            _formOpen = !_formOpen;
            if (_formOpen) _form.Reset();
            Render();
        }, ButtonKind.Primary, wide: true);
        addBtn.HorizontalAlignment = HorizontalAlignment.Left;
        head.Children.Add(addBtn);
        stack.Children.Add(head);

        if (_formOpen)
        {
            // The submit button mirrors the controller's creating flag on every render, which
            // blocks a second submit while one is running.
            _form.Busy(s.CreatingReservation);
            stack.Children.Add(_form.Root);
        }

        // Unless past items are shown, terminal statuses are hidden. So are reservations that
        // ended more than a minute ago. A 90-minute booking starting at t disappears once now
        // exceeds t + 5,400,000 + 60,000 ms. A start that cannot be parsed is always kept.
        var list = s.Reservations
            .Where(r => _showPast || (r.Status is not ("completed" or "cancelled" or "no-show")
                                      && !(HallLogic.ParseIsoMillis(r.Start) is { } t
                                           && t + r.DurationMinutes * 60000L < now - 60000L)))
            .OrderBy(r => HallLogic.ParseIsoMillis(r.Start) ?? long.MaxValue)
            .ToList();
        if (list.Count == 0)
        {
            var empty = Ux.Muted(PosAppStrings.PosHallRsvEmpty);
            empty.Margin = new Thickness(0, 16, 0, 16);
            stack.Children.Add(empty);
        }
        foreach (var r in list)
        {
            stack.Children.Add(ReservationRow(r, s));
            stack.Children.Add(Ux.Divider());
        }
        return stack;
    }

    private Control ReservationRow(Reservation r, HallPanelUiState s)
    {
        // Rows with an action in progress disable their table picker and render narrower action
        // buttons.
        var busy = s.BusyReservationIds.Contains(r.Id);
        var terminal = r.Status is "completed" or "cancelled" or "no-show";
        // Each known status gets a label and an ARGB colour. An unknown status shows its raw text
        // in grey.
        var (status, pc) = r.Status switch
        {
            "pending" => (PosAppStrings.PosHallRsvStatusPending, 0xFFF97316u),
            "confirmed" => (PosAppStrings.PosHallRsvStatusConfirmed, 0xFF2563EBu),
            "seated" => (PosAppStrings.PosHallRsvStatusSeated, 0xFFD97706u),
            "completed" => (PosAppStrings.PosHallRsvStatusCompleted, 0xFF16A34Au),
            "cancelled" => (PosAppStrings.PosHallRsvStatusCancelled, 0xFF9CA3AFu),
            "no-show" => (PosAppStrings.PosHallRsvStatusNoShow, 0xFFDC2626u),
            _ => (r.Status, 0xFF6B7280u),
        };

        var stack = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };
        stack.Children.Add(Ux.Split(
            Ux.Text($"{DayTime(r.Start)}  {r.Name} · {r.PartySize} {PosAppStrings.PosHallRsvGuests}", "Garvora.Text.Body", bold: true),
            Ux.Pill(status, pc)));
        var meta = new List<string>();
        if (!string.IsNullOrWhiteSpace(r.Phone)) meta.Add("📞 " + r.Phone);
        // Only the "admin" source gets the admin label. Every other value, including null, is
        // labelled as a guest booking.
        meta.Add(r.Source == "admin" ? PosAppStrings.PosHallRsvSourceAdmin : PosAppStrings.PosHallRsvSourceGuest);
        stack.Children.Add(Ux.Caption(string.Join(" · ", meta)));
        if (!string.IsNullOrWhiteSpace(r.Comment))
            stack.Children.Add(Ux.Caption("💬 " + r.Comment));

        // An explicit table label wins over the name of the assigned table code.
        var tableName = !string.IsNullOrEmpty(r.TableLabel) ? r.TableLabel
            : s.TableCodes.FirstOrDefault(c => c.Id == r.CodeId)?.Name;
        if (!string.IsNullOrEmpty(tableName))
        {
            var tableText = Ux.Caption("🪑 " + tableName);
            stack.Children.Add(Ux.Group("pos-hall-rsv-table-" + r.Id, tableText, tableText.Text ?? ""));
        }
        // The picker is disabled for terminal reservations and while an action is running.
        var pick = new ComboBox { MinWidth = 200, MinHeight = 48, IsEnabled = !busy && !terminal };
        pick.Margin = new Thickness(0, 6, 0, 0);
        pick.HorizontalAlignment = HorizontalAlignment.Left;
        AutomationProperties.SetAutomationId(pick, Ux.Id("pos-hall-rsv-table-select-" + r.Id));
        AutomationProperties.SetName(pick, PosAppStrings.PosHallRsvTable);
        // Index 0 means any table, and codes follow in order, so a code's index is its position
        // plus one.
        pick.Items.Add(new ComboBoxItem { Content = PosAppStrings.PosHallRsvAnyTable });
        foreach (var c in s.TableCodes) pick.Items.Add(new ComboBoxItem { Content = c.Name, Tag = c });
        var sel = s.TableCodes.ToList().FindIndex(c => c.Id == r.CodeId);
        // With no assigned or matching code, FindIndex returns -1, which selects index 0 (any
        // table). The index is set before the handler is attached, so it starts no assignment.
        pick.SelectedIndex = sel + 1;
        pick.SelectionChanged += (_, _) =>
        {
            var code = (pick.SelectedItem as ComboBoxItem)?.Tag as TableCode;
            // Null and empty ids compare equal. Re-selecting the current table sends nothing, and
            // choosing "any table" passes a null code.
            if ((code?.Id ?? "") == (r.CodeId ?? "")) return;
            _ = _hall.AssignReservationTableAsync(r, code, _shell.Session.Life);
        };
        stack.Children.Add(pick);

        // Whether this reservation overlaps another is decided by the controller.
        if (_hall.Overlaps(r))
            stack.Children.Add(Ux.Caption("⚠ " + PosAppStrings.PosHallRsvOverlapWarning));

        var actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        if (r.Status == "seated")
        {
            var seatedCode = r.CodeId;
            // Opening the ticket needs both a table code and an order-taking screen. The code is
            // used as the label when no table name is known.
            if (seatedCode is { Length: > 0 } && _shell.Taking != null)
                actions.Children.Add(Spaced(Ux.Button(PosAppStrings.PosHallRsvOpenTicket,
                    Ux.Id("pos-hall-rsv-open-ticket-" + r.Id),
                    () => StartAt(seatedCode, tableName ?? seatedCode), ButtonKind.Primary, wide: true)));
        }
        // Akce běží s životností shell-sezení.
        var ct = _shell.Session.Life;
        // Pending reservations can be confirmed, confirmed ones seated, and seated ones completed.
        // Only pending and confirmed ones can be marked no-show or cancelled.
        if (r.Status == "pending")
            actions.Children.Add(Spaced(Ux.Button(PosAppStrings.PosHallRsvActionConfirm,
                Ux.Id("pos-hall-rsv-confirm-" + r.Id), () => _hall.ConfirmReservationAsync(r, ct),
                ButtonKind.Primary, wide: !busy)));
        if (r.Status == "confirmed")
            actions.Children.Add(Spaced(Ux.Button(PosAppStrings.PosHallRsvActionSeat,
                Ux.Id("pos-hall-rsv-seat-" + r.Id), () => _hall.SeatReservationAsync(r, ct),
                ButtonKind.Primary, wide: !busy)));
        if (r.Status == "seated")
            actions.Children.Add(Spaced(Ux.Button(PosAppStrings.PosHallRsvActionComplete,
                Ux.Id("pos-hall-rsv-complete-" + r.Id), () => _hall.CompleteReservationAsync(r, ct),
                ButtonKind.Primary, wide: !busy)));
        if (r.Status is "pending" or "confirmed")
        {
            actions.Children.Add(Spaced(Ux.Button(PosAppStrings.PosHallRsvActionNoShow,
                Ux.Id("pos-hall-rsv-noshow-" + r.Id), () => _hall.NoShowReservationAsync(r, ct), wide: !busy)));
            actions.Children.Add(Spaced(Ux.Button(PosAppStrings.PosHallRsvActionCancel,
                Ux.Id("pos-hall-rsv-cancel-" + r.Id), () => _hall.CancelReservationAsync(r, ct), wide: !busy)));
        }
        if (actions.Children.Count > 0) stack.Children.Add(actions);
        return Ux.Group("pos-hall-rsv-" + r.Id, stack, $"{DayTime(r.Start)} {r.Name}");
    }

    // ---------------- Volání ----------------

    private Control CallsView(long now)
    {
        // Calls are ordered by the first available timestamp, preferring the call time. A call
        // with none of them sorts with an empty key.
        var calls = ActiveCalls(now).OrderBy(o => o.WaiterCallAt ?? o.UpdatedAt ?? o.SessionStart ?? "").ToList();
        var stack = new StackPanel();
        if (calls.Count == 0)
        {
            var empty = Ux.Muted(PosAppStrings.PosHallCallEmpty);
            empty.Margin = new Thickness(0, 24, 0, 24);
            stack.Children.Add(empty);
            return stack;
        }
        var strings = _shell.Session.Monitor.Strings;
        foreach (var o in calls)
        {
            // A blank table name falls back to the generic table string.
            var name = string.IsNullOrWhiteSpace(o.QrCodeName) ? PosAppStrings.PosHallCallTableFallback : o.QrCodeName!;
            var call = _shell.Session.Monitor.Orders.WaiterCalls.GetValueOrDefault(o.OrderId);
            // Elapsed time is shown in whole minutes by integer division. For example, 150,000 ms
            // shows as 2 minutes. Under a minute, or with no known start, it shows "just now".
            var ago = WaiterCalls.SinceMs(o, call) is { } t && now - t >= 60000
                ? PosAppStrings.PosHallCallMinAgo((now - t) / 60000)
                : PosAppStrings.PosHallCallJustNow;
            // When no reason label is available, the caption shows only the elapsed time.
            var reason = WaiterCalls.ReasonLabel(call?.Reason, strings);
            // The row is removed only when the feed or state changes after the dismissal; the
            // button does not re-render by itself.
            var ack = Ux.Button("✓ " + PosAppStrings.PosHallCallAcknowledge,
                Ux.Id("pos-hall-call-ack-" + o.OrderId), () => _hall.DismissCallAsync(o),
                ButtonKind.Primary, wide: true);
            var row = Ux.Split(
                Ux.Column(0, Ux.Text($"🔔 {name} · #{o.OrderNumber}", "Garvora.Text.Body", bold: true),
                    Ux.Caption(string.IsNullOrEmpty(reason) ? ago : reason + " · " + ago)),
                ack);
            var bordered = new Border
            {
                Child = row, Padding = new Thickness(12, 8),
                CornerRadius = new CornerRadius(8),
                Background = Ux.Rgb(0xF59E0B, 0.12),
                Margin = new Thickness(0, 0, 0, 6),
            };
            stack.Children.Add(Ux.Group("pos-hall-call-" + o.OrderId, bordered, name));
        }
        return stack;
    }

    private static void Detach(Control el)
    {
        // Removes the control from whichever container kind holds it. A control with no parent is
        // left alone.
        switch (el.Parent)
        {
            case Panel p: p.Children.Remove(el); break;
            case Decorator d: d.Child = null; break;
            case ContentControl c: c.Content = null; break;
        }
    }

    // ---------------- rezervační formulář (1:9) ----------------

    /// <summary>Inline formulář — mirror <c>HallReservationForm.tsx</c>.</summary>
    private sealed class ReservationForm
    {
        /// <summary>
        /// Offered durations in minutes. The default of 120 is looked up in this array, which gives
        /// index 2.
        /// </summary>
        private static readonly int[] Durations = [60, 90, 120, 180, 240];

        private readonly HallPanelView _owner;
        private readonly CalendarDatePicker _date = new() { MinHeight = 48 };
        private readonly TextBox _time;
        private readonly ComboBox _duration = new() { MinHeight = 48, MinWidth = 140 };
        private readonly TextBox _party;
        private readonly ComboBox _table = new() { MinHeight = 48, MinWidth = 200 };
        private readonly TextBox _name, _phone, _comment;
        private readonly TextBlock _error = Ux.Text("", "Garvora.Text.Caption", Ux.Rgb(0xB91C1C), wrap: true);
        private readonly Button _submit, _cancel;
        /// <summary>
        /// The table codes present at the last Reset. The picker's items are built from this list.
        /// </summary>
        private IReadOnlyList<TableCode> _codes = [];

        public ReservationForm(HallPanelView owner)
        {
            _owner = owner;
            AutomationProperties.SetAutomationId(_date, Ux.Id("pos-hall-rsv-form-date"));
            AutomationProperties.SetName(_date, PosAppStrings.PosHallRsvDate);
            _time = Ux.Input(Ux.Id("pos-hall-rsv-form-time"), PosAppStrings.PosHallRsvTime, "", maxLength: 5);
            AutomationProperties.SetAutomationId(_duration, Ux.Id("pos-hall-rsv-form-duration"));
            AutomationProperties.SetName(_duration, PosAppStrings.PosHallRsvDuration);
            foreach (var d in Durations)
                _duration.Items.Add(new ComboBoxItem { Content = $"{d} {PosAppStrings.PosHallRsvMinutes}", Tag = d });
            _party = Ux.Input(Ux.Id("pos-hall-rsv-form-party"), PosAppStrings.PosHallRsvPartySize, "",
                digits: true, maxLength: 2);
            AutomationProperties.SetAutomationId(_table, Ux.Id("pos-hall-rsv-form-table"));
            AutomationProperties.SetName(_table, PosAppStrings.PosHallRsvTable);
            _name = Ux.Input(Ux.Id("pos-hall-rsv-form-name"), PosAppStrings.PosHallRsvGuestName, "");
            // Typing a name clears the previous validation or create error.
            _name.TextChanged += (_, _) => _error.Text = "";
            _phone = Ux.Input(Ux.Id("pos-hall-rsv-form-phone"), PosAppStrings.PosHallRsvPhone, "");
            _comment = Ux.Input(Ux.Id("pos-hall-rsv-form-comment"), PosAppStrings.PosHallRsvComment, "");
            _cancel = Ux.Button(PosAppStrings.PosCancel, Ux.Id("pos-hall-rsv-form-cancel"), () =>
            {
                _owner._formOpen = false;
                _owner.Render();
            }, wide: true);
            _submit = Ux.Button(PosAppStrings.PosHallRsvSubmit, Ux.Id("pos-hall-rsv-form-submit"),
                () => _ = SubmitAsync(), ButtonKind.Primary, wide: true);

            // Date and time share one row, and duration and party size share the next.
            var grid = new UniformGrid2(
                Ux.Labeled(PosAppStrings.PosHallRsvDate, _date),
                Ux.Labeled(PosAppStrings.PosHallRsvTime, _time));
            var grid2 = new UniformGrid2(
                Ux.Labeled(PosAppStrings.PosHallRsvDuration, _duration),
                Ux.Labeled(PosAppStrings.PosHallRsvPartySize, _party));

            var stack = Ux.Column(6, grid, grid2,
                Ux.Labeled(PosAppStrings.PosHallRsvTable, _table),
                Ux.Labeled(PosAppStrings.PosHallRsvGuestName, _name),
                Ux.Labeled(PosAppStrings.PosHallRsvPhone, _phone),
                Ux.Labeled(PosAppStrings.PosHallRsvComment, _comment),
                _error, PosSheet.Actions(_cancel, _submit));

            var border = new Border
            {
                Child = stack, Padding = new Thickness(12),
                CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 12),
            };
            Ux.Res(border, Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
            // The root is what Render detaches and re-attaches. The inner controls are never
            // rebuilt.
            Root = Ux.Group("pos-hall-rsv-form", border, PosAppStrings.PosHallRsvNew);
        }

        public Control Root { get; }

        public void Reset()
        {
            // The default start is the next full hour in the venue zone. At 14:20 the time becomes
            // 15:00. At 23:20 it rolls over to the next day at 00:00, because the date is taken
            // after adding the hour.
            var when = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, _owner.Zone).DateTime.AddHours(1);
            _date.SelectedDate = when.Date;
            _time.Text = when.ToString("HH:00", System.Globalization.CultureInfo.InvariantCulture);
            _duration.SelectedIndex = Math.Max(0, Array.IndexOf(Durations, 120));
            _party.Text = "2";
            _name.Text = _phone.Text = _comment.Text = _error.Text = "";
            // The table list is refreshed from current state each time the form opens, with "any
            // table" first and selected.
            _codes = _owner.S.TableCodes;
            _table.Items.Clear();
            _table.Items.Add(new ComboBoxItem { Content = PosAppStrings.PosHallRsvAnyTable });
            foreach (var c in _codes) _table.Items.Add(new ComboBoxItem { Content = c.Name, Tag = c });
            _table.SelectedIndex = 0;
            // fokus do jména až po zařazení formuláře do stromu
            Avalonia.Threading.Dispatcher.UIThread.Post(() => _name.Focus());
        }

        public void Busy(bool busy)
        {
            _submit.IsEnabled = !busy;
            // While busy, the button shows an ellipsis and cannot be pressed.
            _submit.Content = busy ? "…" : PosAppStrings.PosHallRsvSubmit;
        }

        // IPosSheet routes ⏎ here while the form is open (mirror of 1:6 keypad submit)
        public async Task SubmitAsync()
        {
            // A submit that arrives while a create is running is ignored, whether it comes from
            // Enter or the button.
            if (_owner.S.CreatingReservation) return;
            if (string.IsNullOrWhiteSpace(_name.Text))
            {
                _error.Text = PosAppStrings.PosHallRsvGuestNameRequired;
                _name.Focus();
                return;
            }
            // Accepts "9:05" or "09:05". A value such as "9.05", or an hour of 24 or more, fails
            // and shows the HH:mm hint.
            if (!TimeSpan.TryParseExact((_time.Text ?? "").Trim(), ["h\\:mm", "hh\\:mm"],
                    System.Globalization.CultureInfo.InvariantCulture, out var hhmm))
            {
                _error.Text = PosAppStrings.PosHallRsvTime + ": HH:mm";
                _time.Focus();
                return;
            }
            // With no date picked, the venue's current date is used.
            var date = (_date.SelectedDate ?? TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, _owner.Zone).DateTime).Date;
            var local = date + hhmm;
            // The venue's wall time is converted with its offset in force at that moment, then sent
            // as UTC with milliseconds. Example: 18:30 at UTC+2 becomes "…T16:30:00.000Z".
            var iso = new DateTimeOffset(local, _owner.Zone.GetUtcOffset(local))
                .ToUniversalTime()
                .ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
            var durTag = (_duration.SelectedItem as ComboBoxItem)?.Tag;
            // A missing or untagged duration falls back to 120 minutes.
            var duration = durTag is int d ? d : 120;
            // Party size is clamped to 1 through 50, and an unparsable value becomes 2.
            var party = int.TryParse(_party.Text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var p) ? Math.Clamp(p, 1, 50) : 2;
            var tagged = (_table.SelectedItem as ComboBoxItem)?.Tag as TableCode;
            var input = new NewReservationInput(iso, duration, party,
                (_name.Text ?? "").Trim(), Blank(_phone.Text), Blank(_comment.Text),
                CodeId: tagged?.Id, CodeName: tagged?.Name);
            // The create call is awaited. A null result means failure and keeps the form open with
            // an error.
            var created = await _owner._hall.CreateReservationAsync(input, _owner._shell.Session.Life);
            if (created == null) _error.Text = PosAppStrings.PosHallRsvCreateError;
            else
            {
                // On success the form closes, a flash message is shown, and the view rebuilds
                // without the form.
                _owner._formOpen = false;
                _owner._shell.Session.ShowFlash(PosAppStrings.PosHallRsvCreated);
                _owner.Render();
            }
        }

        /// <summary>
        /// Blank text becomes null, and other text is trimmed before it is sent.
        /// </summary>
        private static string? Blank(string? s) =>
            string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }

    // ---------------- layout helpers ----------------

    /// <summary>Equal-width 2-column row (mirrors mobil rows/2).</summary>
    private sealed class UniformGrid2 : Avalonia.Controls.Primitives.UniformGrid
    {
        public UniformGrid2(Control a, Control b)
        {
            // Columns are Avalonia's design term for UniformGrid geometry (rows/columns).
            Columns = 2;                                              // i18n-exempt INT-SHELL-A11Y-NONTEXT-2026-08-08 layout geometry
            // The inner margins give a 12 px gutter split evenly between the two columns.
            a.Margin = new Thickness(0, 0, 6, 0);
            b.Margin = new Thickness(6, 0, 0, 0);
            Children.Add(a);
            Children.Add(b);
        }
    }
}
