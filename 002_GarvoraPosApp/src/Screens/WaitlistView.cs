/*
 * Shows a waitlist sheet that is built again from scratch on each `Render` call, from the state of
 * a waitlist controller shared by the whole session. That controller is cached per `PosSession` in
 * a `ConditionalWeakTable`, so closing and reopening the sheet keeps the same queue state.
 * Waitlist, hall and order events are posted to the UI thread and trigger a new render. Hall and
 * order events only trigger one while a seat picker is open, since only the picker reads them. The
 * add form works on a draft entry and five long-lived text boxes. Seating a party hands the chosen
 * table to the shell's order-taking flow and then closes the sheet.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Orders.State;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Data;
using Garvora.Pos.Hall;
using Garvora.Pos.Hall.Waitlist;
using Garvora.UI.Theme;
using static Garvora.Pos.App.Ui.Ux;

namespace Garvora.Pos.App.Screens;

/// <summary>POS laukiančiųjų eilė: pridėjimas, kvietimas, staliuko parinkimas,
/// neatėjo / pašalinti / grąžinti į eilę, istorija.</summary>
public sealed class WaitlistView : UserControl, IPosSheet
{
    private readonly PosShell _shell;
    private readonly WaitlistController _wl;
    /// <summary>Диспетчер UI-потока (у контролов Avalonia 11 своего свойства нет).</summary>
    private Dispatcher Dispatcher => Dispatcher.UIThread;
    private readonly WaitlistTexts _t;
    private readonly StackPanel _body = new();
    /// <summary>
    /// Every 30 seconds the timer re-renders so that waited minutes and no-show countdowns move
    /// forward, and it also asks the controller to refresh.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// These boxes are created once and reused on every render, so typed text survives a rebuild;
    /// `Render` detaches them before placing them again.
    /// </summary>
    private readonly TextBox _name, _party, _phone, _quoted, _comment;
    /// <summary>
    /// A non-null draft means the add form is open: the add button is disabled, the timer skips its
    /// refresh, and Enter submits.
    /// </summary>
    private WaitlistEntry? _draft;
    /// <summary>
    /// Holds the id of the one entry whose seat picker is open, or null when no picker is shown.
    /// </summary>
    private string? _seatingId;
    private bool _showHistory;

    /// <summary>
    /// Weak keys tie each controller's lifetime to its session, and `GetValue` builds the
    /// controller only on the first request for that session.
    /// </summary>
    private static readonly ConditionalWeakTable<PosSession, WaitlistController> Controllers = new();

    internal static WaitlistController ControllerFor(PosSession session) =>
        Controllers.GetValue(session, s =>
        {
            // The controller receives the reservation fetch as a delegate and reads online status
            // through a callback, so it sees connectivity changes as they happen.
            var rsv = new ReservationsRepository(s.Storage, s.Auth.Sessions);
            return WaitlistController.ForHall(new WaitlistRepository(s.Storage, s.Auth.Sessions), s.Hall,
                (loc, ct) => rsv.FetchReservationsAsync(loc, ct), () => s.Network.IsOnline());
        });

    public WaitlistView(PosShell shell)
    {
        _shell = shell;
        _wl = ControllerFor(shell.Session);
        _t = WaitlistTexts.ForLocale(shell.Session.Locale);
        _name = Input(Id("pos-waitlist-form-name"), _t.FName, "", maxLength: 120);
        // The defaults here match the ones `OpenForm` sets back. `maxLength` allows at most two
        // characters for party size and three for quoted minutes.
        _party = Input(Id("pos-waitlist-form-party"), _t.FParty, "2", digits: true, maxLength: 2);
        _phone = Input(Id("pos-waitlist-form-phone"), _t.FPhone, "", maxLength: 40);
        _quoted = Input(Id("pos-waitlist-form-quoted"), _t.FQuoted, "0", digits: true, maxLength: 3);
        _comment = Input(Id("pos-waitlist-form-comment"), _t.FComment, "", maxLength: 500);

        Content = PosSheet.Frame("📋 " + _t.Title, _body, () => shell.Close(this), "pos-waitlist-sheet");
        // The refresh is skipped while the form is open, but the render still runs so the time
        // labels stay current.
        _tick.Tick += (_, _) => { if (_draft == null) _wl.RefreshAsync(shell.Session.Life); Render(); };
        // Subscriptions and the timer exist only while the control is attached. `Unloaded` undoes
        // each one, so a closed sheet stops reacting to session events.
        Loaded += (_, _) =>
        {
            _wl.State.Changed += OnState;
            shell.Session.Hall.State.Changed += OnHall;
            shell.Session.Monitor.OrdersChanged += OnOrders;
            _tick.Start();
            Render();
        };
        Unloaded += (_, _) =>
        {
            _wl.State.Changed -= OnState;
            shell.Session.Hall.State.Changed -= OnHall;
            shell.Session.Monitor.OrdersChanged -= OnOrders;
            _tick.Stop();
        };
    }

    /// <summary>
    /// Does nothing without a current location. Otherwise it starts the waitlist load without
    /// awaiting it, so the sheet opens at once and fills in as the controller state changes.
    /// </summary>
    internal static void Open(PosShell shell)
    {
        var loc = shell.Session.CurrentLocation?.Id;
        if (loc == null) return;
        _ = ControllerFor(shell.Session).OpenAsync(loc, shell.Session.Life);
        // The hall is reopened when its state belongs to another location or has no table codes,
        // because the seat picker builds its free-table list from that hall state.
        if (shell.Session.Hall.State.Value.LocationId != loc || shell.Session.Hall.State.Value.TableCodes.Count == 0)
            _ = shell.Session.Hall.OpenAsync(loc, shell.Session.Life);
        shell.Open(new WaitlistView(shell), "waitlist", SheetPlacement.Right, 600);
    }

    /// <summary>
    /// Controller events may arrive off the UI thread, so each handler posts its work to the
    /// dispatcher rather than touching controls directly.
    /// </summary>
    private void OnState(WaitlistUiState _) => DispatcherCompat.BeginInvoke(Dispatcher, () => Render());

    private void OnHall(HallPanelUiState _) => DispatcherCompat.BeginInvoke(Dispatcher,
        () => { if (_seatingId != null) Render(); });

    private void OnOrders(OrdersUi _) => DispatcherCompat.BeginInvoke(Dispatcher,
        () => { if (_seatingId != null) Render(); });

    /// <summary>
    /// Back steps out one layer at a time: first the seat picker, then the form. Returning false
    /// lets the caller handle back when neither is open.
    /// </summary>
    public bool OnBack()
    {
        if (_seatingId != null) { _seatingId = null; Render(); return true; }
        if (_draft != null) { _draft = null; Render(); return true; }
        return false;
    }

    /// <summary>
    /// Enter is consumed only while the add form is open; the submit runs without being awaited.
    /// </summary>
    public bool OnEnter()
    {
        if (_draft == null) return false;
        _ = SubmitAsync();
        return true;
    }

    private long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // -------------------- atvaizdavimas --------------------

    private void Render()
    {
        var s = _wl.State.Value;
        long now = Now();
        bool online = _wl.CanWrite;
        _body.Children.Clear();
        // A control can have only one parent in Avalonia, so the reused text boxes must leave the
        // containers from the last render before `Form` wraps them again.
        Detach(_name, _party, _phone, _quoted, _comment);

        // The warning banner appears when the controller cannot write, or when the state comes
        // from a copy; in the copy case the copy time is added after a separator.
        if (!online || s.CopyAtMs != null)
            _body.Children.Add(Spaced(Banner(
                _t.OfflineReadOnly + (s.CopyAtMs is { } at ? " · " + CopyFrom(at) : ""),
                BannerTone.Warning, "pos-waitlist-offline")));

        if (s.LoadFailed)
        {
            var load = Button(PosAppStrings.PosOnlineRetry, Id("pos-waitlist-retry"),
                () => _ = _wl.RefreshAsync(_shell.Session.Life));
            _body.Children.Add(Spaced(Group("pos-waitlist-load-failed",
                Split(ScreenTone.Error(PosAppStrings.SyncLoadFailed, "Garvora.Text.Caption", false), load),
                PosAppStrings.SyncLoadFailed)));
        }

        var err = ErrorText(s);
        if (err != null)
            _body.Children.Add(Spaced(Group("pos-waitlist-error",
                Split(ScreenTone.Error(err, "Garvora.Text.Caption", false),
                    Button(PosAppStrings.PosCancel, null, _wl.ClearError)),
                err)));

        if (s.SeatedTable != null)
            _body.Children.Add(Spaced(Group("pos-waitlist-seated",
                Split(ScreenTone.Toned(
                        "✓ " + _t.SeatedToast + " · 🪑 " + s.SeatedTable, "Pos.SuccessText", "Garvora.Text.Caption", true),
                    Button(PosAppStrings.PosCancel, null, _wl.ClearSeated)),
                _t.SeatedToast)));

        IReadOnlyList<WaitlistEntry> queued = WaitlistLogic.Active(s.File.Entries);
        // Pasirinktas įrašas galėjo tapti neaktyvus — nutraukiam seat-režimą.
        string? seating = _seatingId;
        // The picker is matched by id against the fresh active list, so an entry seated or removed
        // elsewhere drops the picker on the next render.
        if (seating != null && !queued.Any(e => e.Id == seating)) _seatingId = null;
        var historyRow = new DockPanel { Margin = new Thickness(0, 4, 0, 8) };
        var historyToggle = Chip(_t.HistoryToggle, _showHistory, Id("pos-waitlist-history"),
            () => { _showHistory = !_showHistory; Render(); });
        DockPanel.SetDock(historyToggle, Dock.Right);
        historyRow.Children.Add(historyToggle);
        // Adding needs a writable controller, no form already open, and a known location.
        var addBtn = Button("＋ " + _t.AddBtn, Id("pos-waitlist-add"), OpenForm,
            ButtonKind.Primary, enabled: online && _draft == null && s.LocationId != null);
        addBtn.HorizontalAlignment = HorizontalAlignment.Left;
        var counter = Caption($"{_t.QueuedCount}: {queued.Count}");
        counter.VerticalAlignment = VerticalAlignment.Center;
        counter.Margin = new Thickness(12, 0, 0, 0);
        historyRow.Children.Add(Row(addBtn, counter));
        _body.Children.Add(historyRow);

        if (_draft != null) _body.Children.Add(Form(s, online));

        // The empty message waits until loading ends, so an unfinished first load is not shown as
        // an empty queue.
        if (queued.Count == 0 && !s.Loading)
        {
            var empty = Column(4,
                Text(_t.Empty, "Garvora.Text.Body", bold: true), Muted(_t.EmptyHint));
            empty.Margin = new Thickness(0, 16, 0, 16);
            _body.Children.Add(Group("pos-waitlist-empty", empty, _t.Empty));
        }

        foreach (var e in queued)
        {
            _body.Children.Add(EntryRow(e, s, now, online));
            _body.Children.Add(Divider());
        }

        if (_showHistory)
        {
            IReadOnlyList<WaitlistEntry> hist = WaitlistLogic.History(s.File.Entries);
            // Ištuštėjusi istorija — antraštė be turinio nerodoma.
            if (hist.Count > 0)
                _body.Children.Add(Spaced<TextBlock>(Section(_t.HistoryToggle)));
            foreach (var e in hist)
            {
                _body.Children.Add(EntryRow(e, s, now, online));
                _body.Children.Add(Divider());
            }
        }
    }

    /// <summary>
    /// Unknown or absent error kinds give null, and `Render` then adds no error group. For
    /// `SeatPartial`, the table placeholder is filled with `ErrorTable`, or with an empty string
    /// when that is missing.
    /// </summary>
    private string? ErrorText(WaitlistUiState s) => s.Error switch
    {
        WaitlistError.Save => _t.SaveError,
        WaitlistError.ReadOnly => _t.OfflineReadOnly,
        WaitlistError.NameRequired => _t.NameRequired,
        WaitlistError.SeatPartial => WaitlistTexts.Fill(_t.SeatPartial, "table", s.ErrorTable ?? ""),
        _ => null,
    };

    // -------------------- pridėjimo forma --------------------

    private void OpenForm()
    {
        // A new draft comes from the controller, and every field goes back to its default so an
        // earlier submission leaves nothing behind.
        _draft = _wl.NewDraft();
        _name.Text = "";
        _party.Text = "2";
        _phone.Text = "";
        _quoted.Text = "0";
        _comment.Text = "";
        Render();
        // Focus is posted at input priority so it runs after this render has put the name box back
        // into the tree.
        Dispatcher.UIThread.Post(() => _name.Focus(), DispatcherPriority.Input);
    }

    private Control Form(WaitlistUiState s, bool online)
    {
        var c = new StackPanel();
        c.Children.Add(Labeled(_t.FName, _name));
        // The column spec "*,12,*" gives two equal columns with a 12-pixel gap: party size goes in
        // column 0 and quoted minutes in column 2.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*") };
        var party = Labeled(_t.FParty, _party);
        var quoted = Labeled(_t.FQuoted, _quoted);
        Avalonia.Controls.Grid.SetColumn(quoted, 2);
        grid.Children.Add(party);
        grid.Children.Add(quoted);
        c.Children.Add(grid);
        c.Children.Add(Labeled(_t.FPhone, _phone));
        c.Children.Add(Labeled(_t.FComment, _comment));

        var save = Button(_t.FormSave, Id("pos-waitlist-form-save"), () => _ = SubmitAsync(),
            ButtonKind.Primary, enabled: online && !s.Adding);
        // Cancel also clears the controller error, so a message such as the name-required one does
        // not stay after the form closes.
        var cancel = Button(_t.FormCancel, Id("pos-waitlist-form-cancel"), () =>
        {
            _draft = null;
            _wl.ClearError();
            Render();
        }, ButtonKind.Quiet);
        c.Children.Add(PosSheet.Actions(cancel, save));

        var panel = new Border { Child = c, Margin = new Thickness(0, 0, 0, 8) };
        panel.Pos("Pos.Surface");
        return Group("pos-waitlist-form", panel, _t.AddBtn);
    }

    private async Task SubmitAsync()
    {
        if (_draft == null) return;
        // Values that fail to parse fall back to the defaults: an empty party box gives 2, and an
        // empty quoted box gives 0. "05" parses as 5. The name is not checked here, and an empty
        // name is passed on to `AddAsync`.
        var e = _draft with
        {
            Name = _name.Text ?? "",
            Phone = _phone.Text ?? "",
            PartySize = int.TryParse(_party.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ps) ? ps : 2,
            QuotedWaitMin =
                int.TryParse(_quoted.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var q) ? q : 0,
            Comment = _comment.Text
        };
        // The draft is cleared only on success. On failure the form stays open with its text, and
        // the controller's error state says why.
        if (await _wl.AddAsync(e, _shell.Session.Life))
            _draft = null;
        Render();
    }

    // -------------------- eilutė + eilės veiksmai --------------------

    private Control EntryRow(WaitlistEntry e, WaitlistUiState s, long now, bool online)
    {
        // Despite its name, `mine` is true when the entry has a pending operation or the
        // controller is offline, and it disables every action in the row.
        bool mine = s.BusyIds.Contains(e.Id) || !online;
        var c = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };
        // A positive ticket number comes first, so ticket 7 with a party of 4 reads "№7  " + name
        // + " · 4 " + the people label; a ticket number of 0 is left out.
        string head = (e.TicketNo > 0 ? $"№{e.TicketNo}  " : "") + e.Name + $" · {e.PartySize} {_t.PeopleShort}";
        c.Children.Add(Split(Text(head, "Garvora.Text.Body", bold: true), StatusPill(e)));

        var lines = new List<string>();
        if (WaitlistStatus.IsActive(e.Status)) lines.Add($"⏱ {_t.WaitingFor} {WaitlistLogic.WaitedMinutes(e, now)} {_t.MinShort}");
        if (e.QuotedWaitMin > 0) lines.Add($"{_t.QuotedShort} {e.QuotedWaitMin} {_t.MinShort}");
        if (!string.IsNullOrWhiteSpace(e.Phone)) lines.Add("📞 " + e.Phone);
        if (!string.IsNullOrEmpty(e.TableLabel)) lines.Add("🪑 " + e.TableLabel);
        if (e.ClosedBy == "auto") lines.Add(_t.AutoClosed);
        if (lines.Count > 0) c.Children.Add(Caption(string.Join(" · ", lines)));
        if (!string.IsNullOrWhiteSpace(e.Comment)) c.Children.Add(Caption("💬 " + e.Comment));

        // Neatėjimo laikmatis + įspėjimas (rodoma, kai skaičiuojama) — WaitlistLogic.NoShowMinutesLeft.
        if (WaitlistLogic.NoShowMinutesLeft(e, now, s.File.Settings.NoShowMin) is { } left)
        {
            var noShow = left <= 0
                ? ScreenTone.Toned("⚠ " + _t.NoShowDue, "Pos.DangerText", "Garvora.Text.Caption", true)
                : ScreenTone.Toned($"⏳ {left} {_t.MinShort}", "Pos.WarningText", "Garvora.Text.Caption", false);
            c.Children.Add(Group("pos-waitlist-timer-" + e.Id, noShow, noShow.Text));
        }

        var actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        var ct = _shell.Session.Life;
        // Actions depend on status: queued entries can be invited; active ones can be seated or
        // removed; invited ones also get no-show; and invited, no-show and cancelled entries can
        // be requeued.
        if (e.Status == "queued")
            actions.Children.Add(Spaced(Button(_t.ActInvite, Id("pos-waitlist-invite-" + e.Id),
                () => _ = _wl.InviteAsync(e, ct), enabled: !mine)));
        if (WaitlistStatus.IsActive(e.Status))
        {
            // Pressing seat on the entry that already has the picker open closes it; pressing it
            // on another entry moves the picker there.
            actions.Children.Add(Spaced(Button("🪑 " + _t.ActSeat, Id("pos-waitlist-seat-" + e.Id),
                () => { _seatingId = _seatingId == e.Id ? null : e.Id; Render(); },
                ButtonKind.Primary, enabled: !mine)));
            if (e.Status == "invited")
                actions.Children.Add(Spaced(Button(_t.ActNoShow, Id("pos-waitlist-noshow-" + e.Id),
                    () => _ = _wl.NoShowAsync(e, ct), enabled: !mine)));
            actions.Children.Add(Spaced(Button(_t.ActRemove, Id("pos-waitlist-remove-" + e.Id),
                () => _ = _wl.RemoveAsync(e, ct), ButtonKind.Quiet, enabled: !mine)));
        }
        if (e.Status is "invited" or "no_show" or "cancelled")
            actions.Children.Add(Spaced(Button(_t.ActRequeue, Id("pos-waitlist-requeue-" + e.Id),
                () => _ = _wl.RequeueAsync(e, ct), ButtonKind.Quiet, enabled: !mine)));
        if (actions.Children.Count > 0) c.Children.Add(actions);

        // The status check stops a history row from showing a picker left over from its active
        // state.
        if (_seatingId == e.Id && WaitlistStatus.IsActive(e.Status))
            c.Children.Add(SeatPicker(e, now, mine));
        return Group("pos-waitlist-row-" + e.Id, c, e.Name);
    }

    private Control StatusPill(WaitlistEntry e)
    {
        // Any status not listed falls into the last case. It shows as left when the entry was
        // closed by "auto" and as cancelled otherwise, in muted colours.
        var (text, fg, bg) = e.Status switch
        {
            "queued" => (_t.StQueued, "Pos.OnInfo", "Pos.Info"),
            "invited" => (_t.StInvited, "Pos.OnWarning", "Pos.Warning"),
            "seated" => (_t.StSeated, "Pos.OnSuccess", "Pos.Success"),
            "no_show" => (_t.StNoShow, "Pos.OnDanger", "Pos.Danger"),
            _ => (e.ClosedBy == "auto" ? _t.StLeft : _t.StCancelled, "Pos.TextMuted", "Pos.DisabledBg"),
        };
        return ScreenTone.Pill(text, fg, bg);
    }

    // -------------------- sėdinti — staliukų pasirinkimas --------------------

    private Control SeatPicker(WaitlistEntry e, long now, bool busy)
    {
        var hall = _shell.Session.Hall.State.Value;
        string loc = _wl.State.Value.LocationId!;
        // Only open orders at the waitlist's location count, so tables occupied at other locations
        // do not affect what is free here.
        IEnumerable<OrderSummary> opens = _shell.Session.Monitor.Orders.Orders
            .Where(o => o.LocationId == loc && HallLogic.IsOpenOrderStatus(o.Status));
        // When the hall state belongs to another location, the floorplan is null and the table
        // codes are empty, so no tables from the wrong location are offered.
        LocationFloorPlan? fp = hall.LocationId == loc ? hall.Floorplan : null;
        var free = WaitlistLogic.FreeTables(fp, opens, hall.Reservations,
            hall.LocationId == loc ? hall.TableCodes : Array.Empty<TableCode>(), hall.TableStatusDoc, now);
        // Reservations starting soon are found using the default turn length in minutes; they mark
        // table labels and are passed into the table suggestion.
        var soon = WaitlistLogic.SoonReserved(hall.Reservations, _wl.State.Value.File.Settings.DefaultTurnMin, now);
        WaitlistFreeTable? suggested = WaitlistLogic.SuggestTable(free, e.PartySize, soon);

        var c = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        c.Children.Add(Caption(_t.SeatTitle));
        if (free.Count == 0)
        {
            c.Children.Add(Group("pos-waitlist-no-tables", Muted(_t.NoFreeTables), _t.NoFreeTables));
        }
        else
        {
            var wrap = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            foreach (var t in free)
            {
                string label = "🪑 " + t.Label + (t.Seats > 0 ? $" · {t.Seats} {_t.SeatsShort}" : "");
                // A table with an upcoming reservation shows its start as local HH:mm, so staff
                // can see how long it stays free.
                if (soon.TryGetValue(t.CodeId, out var sr))
                    label += " · " + WaitlistTexts.Fill(_t.SeatSoonRsv, "time", Hm(sr.Start));
                var kind = t == suggested ? ButtonKind.Primary : ButtonKind.Normal;
                // A table with no seat count is always selectable; otherwise it must hold the
                // whole party. With 4 seats, a party of 6 is disabled and a party of 4 is enabled.
                bool enabled = t.Seats <= 0 || t.Seats >= e.PartySize;
                wrap.Children.Add(Spaced(Button(label, Id("pos-waitlist-table-" + e.Id + "-" + t.CodeId),
                    () => SeatAsync(e, t), kind, enabled: !busy && enabled)));
            }
            c.Children.Add(wrap);
        }
        var solid = new Border { Child = c };
        solid.Pos("Pos.Surface");
        return Group("pos-waitlist-seat-picker-" + e.Id, solid, _t.SeatTitle);
    }

    private async Task SeatAsync(WaitlistEntry e, WaitlistFreeTable? picked)
    {
        // The controller returns the table actually used, or null when seating did not happen; in
        // that case the picker stays open.
        WaitlistFreeTable? table = await _wl.SeatAsync(e, picked, _shell.Session.Life);
        if (table == null) return;
        _seatingId = null;
        // Eilė pati nieko nesodina: sodinam kaip visada — per įprastą tuščio staliuko kelią.
        if (_shell.Taking is { } taking && _wl.State.Value.LocationId is { } loc)
        {
            // The hall's own table code is used when it exists. Otherwise a code is built from the
            // free-table id and label so the order can still start.
            taking.StartOrderAt(_shell.Session.Hall.State.Value.TableCodes.FirstOrDefault(c => c.Id == table.CodeId)
                ?? new TableCode(table.CodeId, table.Label, loc, false, "percentage", 0), loc);
            // The new ticket seats the whole party.
            if (_shell.Session.Controller.Taking.Value.Table?.Id == table.CodeId) _shell.Session.Controller.SetGuests(e.PartySize);
            _shell.Close(this);
        }
        else Render();
    }

    // -------------------- formatai + valdikliai --------------------

    private static string Hm(string iso)
    {
        // An unparsable timestamp gives an empty string, so the label shows no time rather than
        // throwing.
        if (WaitlistCodec.Ms(iso) is not { } ms) return "";
        var t = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime();
        return t.ToString("HH:mm", CultureInfo.InvariantCulture);
    }

    private static T Spaced<T>(T e) where T : Control
    {
        // The right and bottom margins keep wrapped buttons and groups apart; returning the same
        // control allows inline use.
        e.Margin = new Thickness(0, 0, 8, 6);
        return e;
    }

    private static void Detach(params Control[] els)
    {
        foreach (var el in els)
        {
            // Only panel, decorator and content-control parents are handled; a control under any
            // other kind of parent stays attached.
            switch (el.Parent)
            {
                case Panel p: p.Children.Remove(el); break;
                case Decorator d: d.Child = null; break;
                case ContentControl cc: cc.Content = null; break;
            }
        }
    }
}
