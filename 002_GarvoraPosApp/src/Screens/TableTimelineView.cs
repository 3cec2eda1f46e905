/*
 * Shows a day of table reservations as a horizontal grid that is rebuilt from scratch on every
 * change. The hall controller's state (tables, bookings, load and error flags) and the session's
 * active-orders feed are combined by ReservationTimeline.Build into rows and bars. The view then
 * lays them out with fixed pixel constants, placing everything at a model fraction times the grid
 * width. Only three pieces of view state survive a render: the shown day, the selected booking id
 * and the open form, plus the last horizontal scroll offset. Clicking an empty cell or a row's ＋
 * opens the nested TimelineForm, and clicking a booking bar opens its card. Writes go through the
 * hall controller, whose state change then triggers the next render.
 */
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Orders.Hall;
using Garvora.Orders.State;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Hall;
using Garvora.Pos.Hall.Timeline;
using Garvora.Pos.Taking;
using Garvora.UI.Theme;

namespace Garvora.Pos.App.Screens;

/// Table timeline (reservations plan): one row per table, one bar per
/// reservation on the venue-local day grid. The day is stepped through in
/// place; seatings ride the active-orders feed, bookings the hall feed.
/// Creation comes straight from a cell — row table and clicked slot — and
/// an existing bar opens its editing card in place.
public sealed class TableTimelineView : UserControl, IPosSheet
{
    /// <summary>
    /// Pixel width of one hour step on the grid; the whole grid is (hour marks − 1) × 76 wide, and
    /// every model fraction is scaled by that width.
    /// </summary>
    private const double HourWidth = 76;
    /// <summary>
    /// Vertical pitch of one lane inside a table row; bars are 30 high and sit 4 below each lane
    /// top, so adjacent lanes are 4 apart.
    /// </summary>
    private const double LaneHeight = 34;
    private const double NameWidth = 136;

    private readonly PosShell _shell;
    private readonly PosTaking? _taking;
    private readonly HallPanelController _hall;
    /// <summary>Диспетчер UI-потока (у контролов Avalonia 11 своего свойства нет).</summary>
    private Dispatcher Dispatcher => Dispatcher.UIThread;
    private readonly TimeZoneInfo _zone;
    private readonly PosHallTimelineTexts _t;
    /// <summary>
    /// Single container for all sheet content; Render clears and refills it every time.
    /// </summary>
    private readonly StackPanel _body = new();
    /// <summary>
    /// Venue-local day shown by the grid, kept as the string ReservationTimeline produces; DayLabel
    /// reads it in yyyy-MM-dd form.
    /// </summary>
    private string _day;
    /// <summary>
    /// Id of the booking whose card is shown; it and _form are never both set after OpenForm,
    /// OpenEditForm or a bar click, and Render prefers the form anyway.
    /// </summary>
    private string? _selectedId;
    /// <summary>
    /// The open booking form, reused across renders so typed input survives state updates until it
    /// is closed or submitted.
    /// </summary>
    private TimelineForm? _form;
    /// <summary>
    /// Horizontal scroll offset recorded by the grid's ScrollChanged handler, so a re-render
    /// restores the user's position; null until the user scrolls.
    /// </summary>
    private double? _scrollX;

    private TableTimelineView(PosShell shell, PosTaking? taking)
    {
        _shell = shell;
        _taking = taking;
        _hall = shell.Session.Hall;
        // Time zone is fixed at construction from the current location, so all clock labels and
        // slot conversions use the same zone for the sheet's lifetime.
        _zone = ReservationTimeline.ZoneOf(shell.Session.CurrentLocation);
        _t = PosHallTimelineTexts.ForLocale(shell.Session.Locale);
        // Starts on today in the venue's zone, not the machine's local day.
        _day = ReservationTimeline.Today(NowMs(), _zone);
        Content = PosSheet.Frame(
            "🗓️ " + _t.Timeline,
            _body,
            () => shell.Close(this),
            automationId: "pos-timeline-sheet",
            closeAutomationId: "pos-timeline-close",
            matchSheetWidth: true,
            wideSheetHeight: true);
        // Subscriptions are attached only while the control is in the tree and removed on Unload,
        // so a closed sheet stops re-rendering; the first Render happens here rather than in the
        // constructor.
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

    /// Opens the sheet and loads the hall of the current location; its
    /// live state then drives the sheet.
    public static void Open(
        PosShell shell,
        PosTaking? taking)
    {
        var location = shell.Session.CurrentLocation?.Id;
        // The hall load is started without awaiting; the sheet opens at once and renders again
        // when the hall state changes. With no current location nothing is loaded and the sheet
        // shows whatever state the hall already holds.
        if (location is not null) shell.Session.Hall.OpenAsync(location, shell.Session.Life);
        shell.Open(new TableTimelineView(shell, taking),
            "table-timeline", SheetPlacement.Right, 980);
    }

    private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private HallPanelUiState S => _hall.State.Value;

    /// <summary>
    /// Both feeds queue Render on the UI dispatcher instead of rendering inline, so several changes
    /// in a row each schedule a full rebuild on the UI thread.
    /// </summary>
    private void OnState(HallPanelUiState _) =>
        DispatcherCompat.BeginInvoke(Dispatcher, Render);

    private void OnOrders(OrdersUi _) =>
        DispatcherCompat.BeginInvoke(Dispatcher, Render);

    /// Innermost layer first: the form, then the selected card, then the
    /// sheet.
    public bool OnBack()
    {
        if (_form is not null)
        {
            _form = null;
            Render();
            return true;
        }
        if (_selectedId is not null)
        {
            _selectedId = null;
            Render();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Enter submits only while a form is open; the submit task is not awaited, and SubmitAsync's
    /// own guard on CreatingReservation stops a repeated Enter from creating twice.
    /// </summary>
    public bool OnEnter()
    {
        if (_form is null) return false;
        _ = _form.SubmitAsync();
        return true;
    }

    /// <summary>
    /// Builds a fresh model on each call from the hall's tables and bookings, the open orders of
    /// this location from the monitor, and the current clock, so bars and the now line reflect the
    /// moment of rendering.
    /// </summary>
    private ReservationTimelineModel Model()
    {
        var s = S;
        var metrics = _shell.Session.Monitor.Orders;
        return ReservationTimeline.Build(new ReservationTimelineInput(
            _day,
            _zone,
            ReservationTimeline.TablesOf(s.TableCodes),
            s.Reservations,
            ReservationTimeline.OpenOrdersOf(metrics.Orders, s.LocationId),
            NowMs(),
            10,
            24));
    }

    /// <summary>
    /// Changing day drops any open form and card, since both refer to slots or bookings of the
    /// previous day.
    /// </summary>
    private void SetDay(string day)
    {
        _day = day;
        _form = null;
        _selectedId = null;
        Render();
    }

    /// <summary>
    /// Rebuild order: error banner, then load-failed or offline-copy notice, day navigation, hint,
    /// loading bar, form or card, and finally the grid or the no-tables message. Each control is
    /// recreated except the form root.
    /// </summary>
    private void Render()
    {
        var s = S;
        var now = NowMs();
        var tl = Model();
        // The form's root is removed from its old parent before the body is cleared, so it can be
        // added again below without keeping stale layout.
        _form?.Detach();
        _body.Children.Clear();
        // The error banner's dismiss button calls the hall controller to clear the error; the next
        // state change removes the banner.
        if (s.Error is { } error)
        {
            var dismiss = Ux.Button(
                PosAppStrings.PosCancel,
                Ux.Id("pos-timeline-error-close"),
                _hall.ClearError);
            _body.Children.Add(Ux.Group(
                "pos-timeline-error",
                Spaced(Ux.Split(ScreenTone.Error(error), dismiss)),
                error));
        }
        // Load failure and copy freshness are exclusive: a failed load shows retry, otherwise a
        // stored copy time shows how old the data is.
        if (s.LoadFailed)
        {
            var retry = Ux.Button(
                PosAppStrings.PosOnlineRetry,
                Ux.Id("pos-timeline-retry"),
                () => _hall.RefreshAsync(_shell.Session.Life));
            _body.Children.Add(Ux.Group(
                "pos-timeline-load-failed",
                Spaced(Ux.Split(
                    ScreenTone.Error(PosAppStrings.SyncLoadFailed),
                    retry)),
                PosAppStrings.SyncLoadFailed));
        }
        else if (s.CopyAtMs is { } copyAt)
        {
            var age = Ux.CopyFrom(copyAt);
            _body.Children.Add(Ux.Group(
                "pos-timeline-copy-freshness",
                Spaced(Ux.Caption(age)),
                age));
        }
        var prev = Ux.Button("‹", Ux.Id("pos-timeline-prev"),
            () => SetDay(ReservationTimeline.ShiftDay(_day, -1)));
        AutomationProperties.SetName(prev, _t.PrevDay);
        prev.MinWidth = 48;
        // Today is computed once per render; the Today button is disabled when already on it, and
        // its click captures this value rather than recomputing.
        var today = ReservationTimeline.Today(now, _zone);
        var todayBtn = Ux.Button(_t.Today, Ux.Id("pos-timeline-today"),
            () => SetDay(today), enabled: _day != today);
        todayBtn.Margin = new Thickness(6, 0, 6, 0);
        var next = Ux.Button("›", Ux.Id("pos-timeline-next"),
            () => SetDay(ReservationTimeline.ShiftDay(_day, 1)));
        AutomationProperties.SetName(next, _t.NextDay);
        next.MinWidth = 48;
        var dayLabel = DayLabel(_day);
        var day = Ux.Group(
            "pos-timeline-day",
            Ux.Text(dayLabel, "Garvora.Text.Body", bold: true),
            dayLabel);
        day.Margin = new Thickness(12, 0, 12, 0);
        day.VerticalAlignment = VerticalAlignment.Center;
        // The count comes from the model, i.e. bookings on the shown day as Build counted them,
        // formatted invariantly so digits never localize.
        var countText = PosHallTimelineTexts.Fill(
            _t.Count, "n", tl.ReservationCount.ToString(CultureInfo.InvariantCulture));
        var count = Ux.Group("pos-timeline-count", Ux.Caption(countText), countText);
        count.VerticalAlignment = VerticalAlignment.Center;
        _body.Children.Add(Spaced(Ux.Row(prev, todayBtn, next, day, count)));
        _body.Children.Add(Spaced(Ux.Caption(_t.Hint)));
        if (s.Loading)
        {
            _body.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 0, 0, 8) });
        }
        // An open form takes the card's place; a selected id whose booking is no longer in the
        // state (deleted or filtered out) shows no card rather than failing.
        if (_form is not null)
        {
            _body.Children.Add(_form.Root);
        }
        else if (_selectedId is string selectedId &&
                 s.Reservations.FirstOrDefault(r => r.Id == selectedId) is { } selected)
        {
            _body.Children.Add(Card(selected, s));
        }
        // With no table rows the grid is skipped entirely and the render ends here.
        if (tl.Rows.Count == 0)
        {
            _body.Children.Add(Ux.Group(
                "pos-timeline-no-tables", Ux.Muted(_t.NoTables), _t.NoTables));
            return;
        }
        _body.Children.Add(Grid(tl, now));
    }

    /// <summary>
    /// Falls back to the raw day string when it is not yyyy-MM-dd, so a bad value still shows
    /// something.
    /// </summary>
    private string DayLabel(string day)
    {
        if (!DateTime.TryParseExact(day, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            return day;
        }
        return date.ToString("ddd, d MMM", CultureInfo.CurrentUICulture);
    }

    /// The day grid: a header of hour marks, one row per table, bars
    /// positioned by time and the now line over them. The whole thing
    /// scrolls horizontally in one piece.
    private Control Grid(ReservationTimelineModel tl, long now)
    {
        // Hour marks are the grid's fence posts: with 15 marks the grid spans 14 steps, 14 × 76 =
        // 1064 px. Math.Max keeps the width at least one step when the model has 0 or 1 marks.
        var lastHour = Math.Max(1, tl.Hours.Count - 1);
        var width = lastHour * HourWidth;
        var stack = new StackPanel();
        var header = new Canvas { Width = width, Height = 22 };
        foreach (var hour in tl.Hours)
        {
            var mark = Ux.Caption(hour.Label);
            // Hour.At is used as a fraction of the grid width; a mark at 0.5 on a 1064 px grid
            // sits at 532 + 2 px.
            Canvas.SetLeft(mark, hour.At * width + 2);
            header.Children.Add(mark);
        }
        // An empty Border of NameWidth pads the header so hour marks line up with the bar
        // canvases, not with the name cells.
        stack.Children.Add(Ux.Row(new Border { Width = NameWidth }, header));
        foreach (var row in tl.Rows)
        {
            stack.Children.Add(TableRow(tl, row, width, now));
        }
        var scroll = new ScrollViewer
        {
            Content = stack,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // Once laid out, the position from the previous render is kept;
        // on the first render the now line sits just past the name column.
        var keep = _scrollX;
        // Only horizontal movement is recorded, so vertical-only or zero-delta change events leave
        // the kept offset untouched.
        scroll.ScrollChanged += (_, e) => { if (e.OffsetDelta.X != 0) _scrollX = scroll.Offset.X; };
        if (keep is { } keptX)
        {
            // Setting the offset is posted at Loaded priority after the viewer loads, when its
            // extent is known; set earlier, it would be clamped against an unmeasured extent.
            scroll.Loaded += (_, _) => Dispatcher.UIThread.Post(() =>
                scroll.Offset = new Vector(keptX, 0),
                DispatcherPriority.Loaded);
        }
        else if (tl.Now is { } nowAt)
        {
            // First-render position puts the now line about 152 px into view: with now at 0.5 of a
            // 1064 px grid, the offset is max(0, 136 + 532 − 152) = 516.
            scroll.Loaded += (_, _) => Dispatcher.UIThread.Post(() =>
                scroll.Offset = new Vector(
                    Math.Max(0, NameWidth + nowAt * width - 152), 0),
                DispatcherPriority.Loaded);
        }
        return Ux.Group("pos-timeline-grid", scroll, _t.Timeline);
    }

    private Control TableRow(
        ReservationTimelineModel tl,
        TimelineRow row,
        double width,
        long now)
    {
        // A row with an empty TableId holds bookings without a table; it gets the localized
        // no-table name, no ＋ button, no cell click, and the automation id suffix "none".
        var tableName = row.TableId.Length == 0 ? _t.NoTable : row.Name;
        // Row height grows with the number of lanes the model needs for overlapping bars: 2 lanes
        // give 2 × 34 + 6 = 74 px.
        var height = row.Lanes * LaneHeight + 6;
        var name = Ux.Text(tableName, "Garvora.Text.Body", null, row.BusyNow, false);
        name.VerticalAlignment = VerticalAlignment.Center;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        // The name pane scrolls away with the grid; the table's own fast
        // booking lives in the pane, at the slot nearest the wall clock.
        var nameCell = new DockPanel { Width = NameWidth, Height = height };
        if (row.TableId.Length > 0)
        {
            // The ＋ button books at the model's default slot for the current time, and its
            // accessible name spells out table and time.
            var slot = ReservationTimeline.DefaultSlot(tl, now);
            var label = PosHallTimelineTexts.Fill(
                PosHallTimelineTexts.Fill(_t.NewAt, "table", tableName),
                "t",
                ReservationTimeline.Clock(slot, _zone));
            var add = Ux.Button("＋", Ux.Id("pos-timeline-new-" + row.TableId),
                () => OpenForm(row.TableId, tableName, slot));
            AutomationProperties.SetName(add, label);
            add.MinWidth = 32;
            add.Margin = new Thickness(0, 2, 6, 2);
            DockPanel.SetDock(add, Dock.Right);
            nameCell.Children.Add(add);
        }
        nameCell.Children.Add(name);
        if (row.BusyNow)
        {
            AutomationProperties.SetHelpText(nameCell, _t.BusyNow);
        }
        var bars = new Canvas
        {
            Width = width,
            Height = height,
            Background = Brushes.Transparent,
            ClipToBounds = true,
        };
        bars.Res(Panel.BackgroundProperty, "Pos.BgSurfaceAlt");
        // Hour lines are added before bars so bars paint over them; they are not hit-testable, so
        // clicks land on the canvas.
        foreach (var hour in tl.Hours)
        {
            var grid = new Rectangle { Width = 1, Height = height, Opacity = 0.35, IsHitTestVisible = false };
            grid.Res(Shape.FillProperty, "Pos.Divider");
            Canvas.SetLeft(grid, hour.At * width);
            bars.Children.Add(grid);
        }
        if (row.TableId.Length > 0)
        {
            var tableId = row.TableId;
            bars.PointerReleased += (_, e) =>
            {
                // Only clicks whose source is the canvas itself open a form, so clicks on bars do
                // not also start a new booking; right-clicks are ignored.
                if (e.Source != bars || e.InitialPressMouseButton == MouseButton.Right)
                {
                    return;
                }
                // The click position becomes a day fraction, which SlotStart turns into a slot
                // start time: x = 532 on a 1064 px grid gives 0.5.
                var fraction = e.GetPosition(bars).X / width;
                OpenForm(tableId, tableName, ReservationTimeline.SlotStart(tl, fraction));
                e.Handled = true;
            };
            bars.Cursor = new Cursor(StandardCursorType.Hand);
        }
        foreach (var bar in row.Bars)
        {
            bars.Children.Add(Bar(bar, width));
        }
        // The now line is added last so it draws over bars; with IsHitTestVisible off, clicks on
        // it still reach the canvas or the bar below.
        if (tl.Now is { } nowAt)
        {
            var line = new Rectangle { Width = 2, Height = height, IsHitTestVisible = false };
            line.Res(Shape.FillProperty, "Pos.Danger");
            Canvas.SetLeft(line, nowAt * width - 1);
            bars.Children.Add(line);
        }
        var rowContent = Ux.Row(nameCell, bars);
        rowContent.Margin = new Thickness(0, 0, 0, 2);
        // Automation ids and names are built per row so tests and screen readers can address each
        // table and hear whether it is busy now.
        var rowId = row.TableId.Length == 0 ? "none" : row.TableId;
        var rowName = row.BusyNow ? tableName + " · " + _t.BusyNow : tableName;
        return Ux.Group("pos-timeline-row-" + rowId, rowContent, rowName);
    }

    /// A seating wears the accent tone; a booking its status tone.
    /// Conflict is a red border and a ⚠ marker.
    private Control Bar(TimelineBar bar, double width)
    {
        // A seating bar always uses the accent colors; any other bar takes its tone from its
        // reservation status string.
        var (status, fg, bg) = bar.Kind == TimelineBarKind.Seating
            ? (_t.Seating, "Pos.OnAccent", "Pos.Accent")
            : StatusTone(bar.Status!);
        var booking = bar.Reservation;
        // A bar without a reservation reads as start time plus status word; a booking bar reads as
        // time, guest name and party size. Conflict prefixes either with ⚠.
        var text = booking is null
            ? ReservationTimeline.Clock(bar.StartMs, _zone) + " " + status
            : $"{ReservationTimeline.Clock(bar.StartMs, _zone)} {booking.Name} · {booking.PartySize}";
        if (bar.Conflict) text = "⚠ " + text;
        var label = new TextBlock
        {
            Text = text,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0),
        };
        label.Res(TextBlock.ForegroundProperty, fg);
        // Width is the model's fraction times grid width minus 2 px for spacing, with a 10 px
        // floor: 0.01 of 1064 gives 8.64, shown as 10.
        var view = new Border
        {
            Child = label,
            Width = Math.Max(10, bar.Width * width - 2),
            Height = 30,
            BorderThickness = new Thickness(bar.Conflict ? 2 : 0),
            // Only a booking bar opens a card.
            Cursor = new Cursor(bar.Reservation is null
                ? StandardCursorType.Arrow
                : StandardCursorType.Hand),
        };
        view.Res(Border.BackgroundProperty, bg);
        view.Res(Border.BorderBrushProperty, "Pos.Danger");
        view.Res(Border.CornerRadiusProperty, "Pos.RadiusSm");
        // Left and top follow the model: left is fraction × width + 1, top is lane × 34 + 4, so
        // lane 1 starts at 38.
        Canvas.SetLeft(view, bar.Left * width + 1);
        Canvas.SetTop(view, bar.Lane * LaneHeight + 4);
        // The accessible name and tooltip end with the conflict word when conflicting, otherwise
        // with the status word.
        var rowName = bar.Conflict ? text + " · " + _t.Conflict : text + " · " + status;
        AutomationProperties.SetAutomationId(view, "pos-timeline-bar-" + bar.Id);
        AutomationProperties.SetName(view, rowName);
        ToolTip.SetTip(view, rowName);
        // Clicking a booking bar closes any form, selects the booking and re-renders to show its
        // card; Handled stops the click from bubbling further.
        if (bar.Reservation is { } rsv)
        {
            view.PointerReleased += (_, e) =>
            {
                if (e.InitialPressMouseButton == MouseButton.Right) return;
                _form = null;
                _selectedId = rsv.Id;
                Render();
                e.Handled = true;
            };
        }
        return view;
    }

    /// <summary>
    /// Maps the status strings to a localized name and foreground/background resource keys; an
    /// unknown status shows its raw text in neutral colors.
    /// </summary>
    private static (string Name, string Fg, string Bg) StatusTone(string status) => status switch
    {
        "pending" => (PosAppStrings.PosHallRsvStatusPending, "Pos.OnWarning", "Pos.Warning"),
        "confirmed" => (PosAppStrings.PosHallRsvStatusConfirmed, "Pos.OnInfo", "Pos.Info"),
        "seated" => (PosAppStrings.PosHallRsvStatusSeated, "Pos.OnAccent", "Pos.Accent"),
        "completed" => (PosAppStrings.PosHallRsvStatusCompleted, "Pos.OnSuccess", "Pos.Success"),
        "cancelled" => (PosAppStrings.PosHallRsvStatusCancelled, "Pos.TextSecondary", "Pos.BgSurface"),
        "no-show" => (PosAppStrings.PosHallRsvStatusNoShow, "Pos.OnDanger", "Pos.Danger"),
        _ => (status ?? "", "Pos.TextSecondary", "Pos.BgSurface"),
    };

    // The booking card: status, guest, the table move and the status
    // actions; editing opens the form.
    private Control Card(Reservation r, HallPanelUiState s)
    {
        // Every action on the card is disabled while the hall reports this booking as busy, so a
        // second request cannot start before the first settles.
        var busy = s.BusyReservationIds.Contains(r.Id);
        var (status, fg, bg) = StatusTone(r.Status);
        // An unparsable start falls back to 0, so the summary still renders with that fallback
        // time instead of throwing.
        var start = HallLogic.ParseIsoMillis(r.Start) ?? 0;
        var content = new StackPanel();
        content.Children.Add(Ux.Split(
            Ux.Section(_t.EditTitle),
            ScreenTone.Pill(status, fg, bg, Ux.Id("pos-timeline-card-status-" + r.Id))));
        var summary = $"{ReservationTimeline.Clock(start, _zone)}  {r.Name} · {r.PartySize} {PosAppStrings.PosHallRsvGuests}";
        content.Children.Add(Ux.Text(
            summary,
            "Garvora.Text.Body", null, true, true));
        if (!string.IsNullOrWhiteSpace(r.Phone))
        {
            content.Children.Add(Ux.Caption("📞 " + r.Phone));
        }
        if (!string.IsNullOrWhiteSpace(r.Comment))
        {
            content.Children.Add(Ux.Caption("💬 " + r.Comment));
        }
        if (_hall.Overlaps(r))
        {
            content.Children.Add(Ux.Caption("⚠ " + _t.OverlapWarning));
        }
        var ct = _shell.Session.Life;
        // Bookings TimelineBooking rejects as editable get only a hint; the table picker and
        // action buttons appear only for editable ones.
        if (!TimelineBooking.Editable(r))
        {
            // Finished bookings show their state without actions.
            content.Children.Add(Ux.Group(
                "pos-timeline-card-finished-" + r.Id,
                Ux.Muted(_t.CompletedHint),
                _t.CompletedHint));
        }
        else
        {
            var pick = new ComboBox { MinWidth = 220, MinHeight = 48,
                IsEnabled = !busy, Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            AutomationProperties.SetAutomationId(pick, Ux.Id("pos-timeline-card-table-" + r.Id));
            AutomationProperties.SetName(pick, PosAppStrings.PosHallRsvTable);
            // Item 0 is "any table" and carries no Tag, so choosing it passes a null table to the
            // assign call.
            pick.Items.Add(new ComboBoxItem { Content = PosAppStrings.PosHallRsvAnyTable });
            foreach (var code in s.TableCodes)
            {
                // The booking's current table is always selectable; other tables are enabled only
                // when CanMoveTo allows them, and the rest stay listed but disabled with a ⚠.
                var keep = code.Id == r.CodeId ||
                    TimelineBooking.CanMoveTo(r, code.Id, s.Reservations);
                pick.Items.Add(new ComboBoxItem
                {
                    Content = keep ? code.Name : code.Name + " ⚠",
                    Tag = code,
                    IsEnabled = keep,
                });
            }
            // Index is offset by one for the "any table" item; a booking with no table or a table
            // missing from the list gives −1 + 1 = 0, the "any table" entry.
            pick.SelectedIndex = s.TableCodes.ToList().FindIndex(c => c.Id == r.CodeId) + 1;
            // The handler is attached after the initial selection is set, so building the card
            // does not fire an assignment.
            pick.SelectionChanged += (_, _) =>
            {
                var code = (pick.SelectedItem as ComboBoxItem)?.Tag as TableCode;
                // Re-selecting the current table, or "any table" for a booking without one,
                // compares equal and sends nothing.
                if ((code?.Id ?? "") == (r.CodeId ?? "")) return;
                _ = _hall.AssignReservationTableAsync(r, code, ct);
            };
            content.Children.Add(Ux.Labeled(PosAppStrings.PosHallRsvTable, pick));

            var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            actions.Children.Add(Gap(Ux.Button(
                "✏️ " + _t.Edit,
                Ux.Id("pos-timeline-card-edit-" + r.Id),
                () => OpenEditForm(r, s),
                enabled: !busy)));
            // Which status buttons appear is decided by HallPanelLogic for this booking; the view
            // only shows the allowed ones.
            var actionsState = HallPanelLogic.ReservationActions(r, false);
            if (actionsState.CanConfirm)
            {
                actions.Children.Add(Gap(Ux.Button(PosAppStrings.PosHallRsvActionConfirm,
                    Ux.Id("pos-timeline-card-confirm-" + r.Id),
                    () => _ = _hall.ConfirmReservationAsync(r, ct),
                    ButtonKind.Primary,
                    !busy)));
            }
            if (actionsState.CanSeat)
            {
                actions.Children.Add(Gap(Ux.Button(PosAppStrings.PosHallRsvActionSeat,
                    Ux.Id("pos-timeline-card-seat-" + r.Id),
                    () => _ = SeatAsync(r, ct), ButtonKind.Primary, !busy)));
            }
            // Opening a ticket also needs an order-taking flow; without one the button is omitted.
            if (actionsState.CanOpenTicket && _taking is not null)
            {
                actions.Children.Add(Gap(Ux.Button(
                    PosAppStrings.PosHallRsvOpenTicket,
                    Ux.Id("pos-timeline-card-open-ticket-" + r.Id),
                    () => StartAt(r),
                    enabled: !busy)));
            }
            if (actionsState.CanComplete)
            {
                actions.Children.Add(Gap(Ux.Button(PosAppStrings.PosHallRsvActionComplete,
                    Ux.Id("pos-timeline-card-complete-" + r.Id),
                    () => _ = _hall.CompleteReservationAsync(r, ct),
                    enabled: !busy)));
            }
            if (actionsState.CanNoShow)
            {
                actions.Children.Add(Gap(Ux.Button(PosAppStrings.PosHallRsvActionNoShow,
                    Ux.Id("pos-timeline-card-noshow-" + r.Id),
                    () => _ = _hall.NoShowReservationAsync(r, ct),
                    enabled: !busy)));
            }
            if (actionsState.CanCancel)
            {
                actions.Children.Add(Gap(Ux.Button(PosAppStrings.PosHallRsvActionCancel,
                    Ux.Id("pos-timeline-card-cancel-" + r.Id),
                    () => _ = _hall.CancelReservationAsync(r, ct),
                    ButtonKind.Danger, !busy)));
            }
            content.Children.Add(actions);
        }
        // The card's close button goes through OnBack, which clears the selection and re-renders.
        var close = Ux.Button(
            PosAppStrings.PosCancel,
            Ux.Id("pos-timeline-card-close"),
            () => OnBack());
        close.Margin = new Thickness(0, 8, 0, 0);
        close.HorizontalAlignment = HorizontalAlignment.Left;
        content.Children.Add(close);
        var panel = new Border { Child = content, Margin = new Thickness(0, 0, 0, 12) }
            .Pos("Pos.Surface");
        return Ux.Group("pos-timeline-card-" + r.Id, panel, summary);
    }

    /// <summary>
    /// Seats the booking, then releases its preorder only if seating succeeded, the hall has a
    /// location and the booking qualifies for a preorder.
    /// </summary>
    private async Task SeatAsync(Reservation r, CancellationToken ct)
    {
        var location = S.LocationId;
        if (await _hall.SeatReservationAsync(r, ct)
            && location is not null
            && ReservationPreorder.Eligible(r))
        {
            _shell.Session.Controller.ReleasePreorderOnArrival(r, location);
        }
    }

    /// Opens a ticket at the booking's own table and closes the sheet —
    /// the hall's "open the reservation's ticket" action.
    private void StartAt(Reservation r)
    {
        // Does nothing without an order-taking flow or a non-empty table id on the booking.
        if (_taking is null || r.CodeId is not string code || code.Length == 0) return;
        var location = S.LocationId;
        // A table missing from the loaded list is built from the booking's own id and label,
        // falling back to the id as name, so the ticket can still open.
        var table = S.TableCodes.FirstOrDefault(c => c.Id == code)
            ?? new TableCode(code, r.TableLabel ?? code, location ?? "", false, "percentage", 0);
        _taking.StartOrderAt(table, location);
        _shell.Close(this);
    }

    /// <summary>
    /// Opening a form clears the selection so the form replaces any card; focus is requested after
    /// Render has attached the form.
    /// </summary>
    private void OpenForm(string tableId, string tableName, long startMs)
    {
        _selectedId = null;
        _form = new TimelineForm(this, tableId, tableName, startMs);
        Render();
        _form.Focus();
    }

    private void OpenEditForm(Reservation r, HallPanelUiState s)
    {
        // The table name falls back from the loaded table list to the booking's stored label, then
        // to an empty string.
        var tableName = s.TableCodes.FirstOrDefault(c => c.Id == r.CodeId)?.Name
            ?? r.TableLabel ?? "";
        var draft = TimelineBooking.DraftOf(r, tableName);
        _selectedId = null;
        _form = new TimelineForm(this, draft.TableId, draft.TableName, draft.StartMs, r);
        Render();
        _form.Focus();
    }

    /// <summary>
    /// Both helpers overwrite the control's margin and return the same control, so any margin set
    /// earlier is lost.
    /// </summary>
    private static Control Spaced(Control e) { e.Margin = new Thickness(0, 0, 0, 8); return e; }
    private static Control Gap(Control e) { e.Margin = new Thickness(0, 0, 6, 6); return e; }

    /// The booking form, for a new booking at a slot or an edit of an
    /// existing one.
    private sealed class TimelineForm
    {
        private readonly TableTimelineView _owner;
        private readonly string _tableId;
        private readonly string _tableName;
        private readonly TextBox _time;
        private readonly ComboBox _duration;
        private readonly TextBox _party;
        private readonly TextBox _name;
        private readonly TextBox _phone;
        private readonly TextBlock _error;
        private readonly Button _submit;
        /// <summary>
        /// The booking being edited, or null for a new booking; it decides the submit label, the
        /// heading and whether submit creates or patches.
        /// </summary>
        private readonly Reservation? _editing;

        public TimelineForm(
            TableTimelineView owner,
            string tableId,
            string tableName,
            long startMs,
            Reservation? editing = null)
        {
            _owner = owner;
            _editing = editing;
            _tableId = tableId;
            _tableName = tableName;
            _time = Ux.Input(
                Ux.Id("pos-timeline-form-time"),
                PosAppStrings.PosHallRsvTime,
                ReservationTimeline.Clock(startMs, owner._zone),
                digits: false,
                isPassword: false,
                maxLength: 5);
            _duration = new ComboBox { MinHeight = 48, MinWidth = 140, HorizontalAlignment = HorizontalAlignment.Stretch };
            AutomationProperties.SetAutomationId(_duration, Ux.Id("pos-timeline-form-duration"));
            AutomationProperties.SetName(_duration, PosAppStrings.PosHallRsvDuration);
            foreach (var minutes in TimelineBooking.Durations)
            {
                _duration.Items.Add(new ComboBoxItem
                {
                    Content = minutes + " " + PosAppStrings.PosHallRsvMinutes,
                    Tag = minutes,
                });
            }
            // Default length is 120 minutes, used for new bookings and for edits whose stored
            // length is zero or negative.
            var duration = editing is not null && editing.DurationMinutes > 0
                ? editing.DurationMinutes
                : 120;
            if (!TimelineBooking.Durations.Contains(duration))
            {
                // The booking's own length is always selectable when editing.
                _duration.Items.Add(new ComboBoxItem
                {
                    Content = duration + " " + PosAppStrings.PosHallRsvMinutes,
                    Tag = duration,
                });
            }
            // The chosen length is always present (added above if missing); Math.Max guards the −1
            // FindIndex result by falling back to the first item.
            _duration.SelectedIndex = Math.Max(
                0,
                _duration.Items.Cast<ComboBoxItem>().ToList().FindIndex(i => (int)i.Tag! == duration));
            // New bookings default to a party of 2; the field is digits-only and at most 2
            // characters.
            _party = Ux.Input(
                Ux.Id("pos-timeline-form-party"),
                PosAppStrings.PosHallRsvPartySize,
                (editing?.PartySize ?? 2).ToString(CultureInfo.InvariantCulture),
                digits: true,
                isPassword: false,
                maxLength: 2);
            _name = Ux.Input(
                Ux.Id("pos-timeline-form-name"),
                PosAppStrings.PosHallRsvGuestName,
                editing?.Name ?? "",
                digits: false,
                isPassword: false,
                maxLength: 0);
            // Typing a name clears the previous error message.
            _name.TextChanged += (_, _) => _error.Text = "";
            _phone = Ux.Input(
                Ux.Id("pos-timeline-form-phone"),
                PosAppStrings.PosHallRsvPhone,
                editing?.Phone ?? "",
                digits: false,
                isPassword: false,
                maxLength: 0);
            _error = ScreenTone.Error("");
            var cancel = Ux.Button(
                PosAppStrings.PosCancel,
                Ux.Id("pos-timeline-form-cancel"),
                () => owner.OnBack());
            _submit = Ux.Button(
                editing is null ? PosAppStrings.PosHallRsvSubmit : owner._t.Save,
                Ux.Id("pos-timeline-form-submit"),
                () => _ = SubmitAsync(),
                ButtonKind.Primary);
            // A new booking's heading uses the same text as the row's ＋ button; an edit shows the
            // guest's name instead.
            var heading = editing is null
                ? PosHallTimelineTexts.Fill(
                    PosHallTimelineTexts.Fill(owner._t.NewAt, "table", tableName),
                    "t",
                    ReservationTimeline.Clock(startMs, owner._zone))
                : "✏️ " + owner._t.Edit + " · " + editing.Name;
            var deck = new UniformGrid { Columns = 3 };
            deck.Children.Add(Pad(Ux.Labeled(PosAppStrings.PosHallRsvTime, _time)));
            deck.Children.Add(Pad(Ux.Labeled(PosAppStrings.PosHallRsvDuration, _duration)));
            deck.Children.Add(Pad(Ux.Labeled(PosAppStrings.PosHallRsvPartySize, _party)));
            var content = Ux.Column(
                6,
                Ux.Section(heading),
                deck,
                Ux.Labeled(PosAppStrings.PosHallRsvGuestName, _name),
                Ux.Labeled(PosAppStrings.PosHallRsvPhone, _phone),
                Ux.Group("pos-timeline-form-error", _error),
                PosSheet.Actions(cancel, _submit));
            var panel = new Border { Child = content, Margin = new Thickness(0, 0, 0, 12) }
                .Pos("Pos.Surface");
            Root = Ux.Group("pos-timeline-form", panel, heading);
        }

        public Control Root { get; }

        /// <summary>
        /// Focus is posted to the dispatcher so it runs after the form has been placed in the tree
        /// by the pending render.
        /// </summary>
        public void Focus() => DispatcherCompat.BeginInvoke(
            _owner.Dispatcher,
            () => _name.Focus());

        /// Detached from the body before each re-render, so the same
        /// inputs are placed again.
        public void Detach()
        {
            if (Root.Parent is Panel panel) panel.Children.Remove(Root);
        }

        private static Control Pad(Control e)
        {
            e.Margin = new Thickness(0, 0, 8, 0);
            return e;
        }

        /// <summary>
        /// Checks, in order: a create already in progress, the time format, then the draft via
        /// TimelineBooking.Validate. Only then does it create or patch; each failure shows an error
        /// and focuses the offending field.
        /// </summary>
        public async Task SubmitAsync()
        {
            // Returns silently while the hall is already creating a booking, so Enter and the
            // button cannot double-create.
            if (_owner.S.CreatingReservation) return;
            // Accepts 9:05 or 09:05; anything else, or a value at or past 24 hours, shows an HH:mm
            // hint and keeps the form open.
            if (!TimeSpan.TryParseExact(
                    (_time.Text ?? "").Trim(),
                    new[] { @"h\:mm", @"hh\:mm" },
                    CultureInfo.InvariantCulture,
                    out var wall) ||
                wall.TotalHours >= 24)
            {
                _error.Text = PosAppStrings.PosHallRsvTime + ": HH:mm";
                _time.Focus();
                return;
            }
            // Wall time is combined with the shown day in the venue's zone: 9:05 on the shown day
            // becomes that instant in UTC.
            var start = ReservationTimeline.VenueLocalToUtc(
                _owner._day, (int)wall.TotalHours, wall.Minutes, _owner._zone);
            // A missing or untagged duration selection falls back to 120 minutes.
            var durationMinutes = (_duration.SelectedItem as ComboBoxItem)?.Tag as int?
                ?? 120;
            // A blank or non-numeric party becomes 0 and is left to Validate to reject.
            var party = int.TryParse(_party.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var size) ? size : 0;
            var draft = new TimelineDraft(
                _tableId,
                _tableName,
                start,
                durationMinutes,
                party,
                _name.Text ?? "",
                _phone.Text ?? "",
                _editing?.Comment);
            // Only the four listed errors stop the submit; any other result falls through to
            // saving.
            switch (TimelineBooking.Validate(draft, _owner.S.Reservations, _editing?.Id))
            {
                case TimelineDraftError.NameRequired:
                    _error.Text = PosAppStrings.PosHallRsvGuestNameRequired;
                    _name.Focus();
                    return;
                case TimelineDraftError.TimeConflict:
                    _error.Text = "⚠ " + _owner._t.OverlapWarning;
                    _time.Focus();
                    return;
                case TimelineDraftError.BadPartySize:
                    _error.Text = PosAppStrings.PosHallRsvPartySize +
                        ": 1–" + 50.ToString(CultureInfo.InvariantCulture);
                    _party.Focus();
                    return;
                case TimelineDraftError.BadDuration:
                    _error.Text = PosAppStrings.PosHallRsvDuration;
                    return;
            }
            if (_editing is { } editing)
            {
                await SaveEditAsync(editing, draft);
                return;
            }
            // Submit is disabled for the duration of the request and re-enabled in finally, even
            // if the call throws.
            _submit.IsEnabled = false;
            Reservation? created;
            try
            {
                created = await _owner._hall.CreateReservationAsync(
                    TimelineBooking.Input(draft), _owner._shell.Session.Life);
            }
            finally
            {
                _submit.IsEnabled = true;
            }
            // A null result means the hall did not create the booking; the form stays open with
            // its input so the user can retry.
            if (created is null)
            {
                _error.Text = PosAppStrings.PosHallRsvCreateError;
                return;
            }
            // On success the form closes, a flash message confirms, and the grid re-renders.
            _owner._form = null;
            _owner._shell.Session.ShowFlash(PosAppStrings.PosHallRsvCreated);
            _owner.Render();
        }

        /// A partial update: only the changed fields go out; with nothing
        /// changed the form just closes.
        private async Task SaveEditAsync(Reservation editing, TimelineDraft draft)
        {
            var owner = _owner;
            var patch = TimelineBooking.EditPatch(editing, draft);
            if (patch is null)
            {
                owner._form = null;
                owner.Render();
                return;
            }
            // As with create, submit is disabled during the request and re-enabled in finally.
            _submit.IsEnabled = false;
            bool saved;
            try
            {
                saved = await owner._hall.EditReservationAsync(
                    editing, patch, owner._shell.Session.Life);
            }
            finally
            {
                _submit.IsEnabled = true;
            }
            // A rejected edit keeps the form open with its values and shows the rejection text.
            if (!saved)
            {
                _error.Text = owner._t.UpdateRejected;
                return;
            }
            owner._form = null;
            owner._shell.Session.ShowFlash(owner._t.Updated);
            owner.Render();
        }
    }

}
