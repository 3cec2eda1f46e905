/*
 * Builds a side sheet for a point-of-sale session that shows one item's stock across locations,
 * reserves a quantity for a customer at a chosen location, and lists existing reservations with
 * hand-over, release and mark-sent actions. Each session has one guard, created lazily and held
 * weakly. The guard owns the reserve client and the links between reservations and the current
 * ticket. AttachGuard connects that guard to checkout, so reserved stock is checked before payment
 * and fulfilled after it. The view keeps all its state in fields, and every change ends in Render,
 * which rebuilds the tab chips, body and footer from that state. Async loads call Render when they
 * start and again when they finish.
 */
namespace Garvora.Pos.App.Screens;

using System.Globalization;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Pos.Hall.Timeline;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Orders.Taking;
using Garvora.Pos.Service.StockReserve;
using Garvora.UI.Controls;
using Garvora.UI.Theme;
using Garvora.Core.Models;
using Garvora.Core.Support;

/// <summary>
/// Остатки товара по точкам, резерв под клиента и список резервов.
/// </summary>
public sealed class StockReserveView : UserControl, IPosSheet
{
    /// <summary>
    /// Returns the single guard for a session. ConditionalWeakTable.GetValue creates it on the
    /// first call, hands back the same instance afterwards, and drops the entry once the session is
    /// collected. The guard gets a client that posts through the staff API, a lookup of the current
    /// owner id, and a logger for warnings.
    /// </summary>
    internal static PosStockReserveGuard GuardFor(PosSession s) =>
        Guards.GetValue(s, x => new PosStockReserveGuard(
            new PosStockReserveClient(x.StaffApi.PostAsync),
            async ct => await x.Auth.Sessions.CurrentOwnerIdAsync(ct),
            (m, e) => x.Log.Warn("stockReserve", m, e)));

    /// <summary>
    /// Today's date in the location's time zone as invariant yyyy-MM-dd. Example: at 22:30 UTC in a
    /// zone three hours ahead, the result is the next day's date.
    /// </summary>
    internal static string Today(LocationInfo? loc) =>
        DateOnly.FromDateTime(TimeZoneInfo
                .ConvertTime(DateTimeOffset.UtcNow,
                    ReservationTimeline.ZoneOf(loc)).DateTime)
            .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Keyed weakly by session, so the guards never keep a session alive. GetValue is safe to call
    /// from several threads.
    /// </summary>
    private static readonly ConditionalWeakTable<PosSession, PosStockReserveGuard> Guards = new();

    /// <summary>
    /// Wires the guard into checkout. pending holds the location and SKUs from a guard check that
    /// passed, until payment finishes or the payment window closes unpaid. wasOpen keeps the host's
    /// previous Open value so that a closing window can be detected.
    /// </summary>
    internal static void AttachGuard(PosShell shell, PosCheckout checkout)
    {
        var s = shell.Session;
        var guard = GuardFor(s);
        (string Location, HashSet<string> Skus)? pending = null;
        var wasOpen = false;
        // Returning false blocks checkout. Without a location there is nothing to check, so
        // checkout goes ahead.
        checkout.BeforeCheckout = async () =>
        {
            var ui = s.Controller.Taking.Value;
            if (ui.Location?.Id is not { } loc) return true;
            // In draft mode the lines already sent belong to the same order, so they are checked
            // together with the current lines.
            IEnumerable<TicketLine> owned = ui.DraftMode
                ? ui.SentLines.Concat(ui.Lines)
                : ui.Lines;
            // Companion lines, and lines with zero or negative quantity, are not checked against
            // reserves.
            var lines = owned
                .Where(l => !l.IsCompanion && l.Quantity > 0)
                .Select(l => new PosReserveGuardLine(l.ItemId, l.VariantId, l.Quantity, l.Name))
                .ToList();
            var strings = PosStockReserveTexts.ForLocale(s.Locale);
            var units = PosStockUnitTexts.ForLocale(s.Locale);
            // Both dialog callbacks marshal to the UI thread because the guard may call them from
            // elsewhere. The first is a two-button dialog (hand over / cancel) and the second is a
            // plain alert. Quantities are formatted without a unit here.
            var ok = await guard.GuardAsync(loc, lines, ui.TargetOrder?.OrderId,
                new PosReserveGuardUi(
                    (title, msg, ok, cancel) => Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                        GarvoraDialogs.ShowAsync(shell, new GarvoraDialog
                        {
                            Title = title,
                            Content = GarvoraDialogs.Message(msg),
                            PrimaryText = ok,
                            SecondaryText = cancel,
                            PrimaryTestId = "pos-reserve-guard-handover",
                            SecondaryTestId = "pos-reserve-guard-cancel",
                        }.TestId("pos-reserve-guard"))),
                    (title, msg) => Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                        GarvoraDialogs.AlertAsync(shell, title, msg,
                            "pos-reserve-guard"))),
                strings,
                d => PosStockReserve.FormatQty(d, null, s.Locale, units),
                d => PosStockReserve.FormatDay(d, s.Locale), s.Life);
            // Only a passed check is remembered. The SKU set uses ordinal comparison, so SKUs
            // differing only in case stay separate.
            if (ok) pending = (loc, lines.Select(l => l.Sku).ToHashSet(StringComparer.Ordinal));
            return ok;
        };
        // pending is cleared before the background work starts. A second trigger, such as
        // PaidOutsideSheet followed by a Done state, therefore finds nothing and returns.
        // Fulfilment runs off the UI thread, and a failure message is posted back to it.
        Action onPaid = () =>
        {
            if (pending is not var (loc, skus)) return;
            pending = null;
            _ = Task.Run(async () =>
            {
                if (!await guard.OnPaidAsync(loc, skus, s.Life))
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        s.ShowFlash(PosStockReserveTexts.ForLocale(s.Locale).FulfilFailed));
            });
        };
        checkout.PaidOutsideSheet += onPaid;
        // Payment completed inside the sheet takes the same fulfilment path as payment completed
        // outside it.
        checkout.Host.State.Changed += st =>
        {
            if (st.Progress is Garvora.Orders.Pay.PaymentProgress.Done && pending is not null)
                onPaid();
            // Окно закрыли без оплаты: PaidOutsideSheet не будет, а
            // pending висел бы до конца жизни сессии.
            else if (wasOpen && !st.Open && st.Progress is not Garvora.Orders.Pay.PaymentProgress.Done)
                pending = null;
            // Updated after the checks, so the close branch compares against the state before this
            // change.
            wasOpen = st.Open;
        };
        // Once the ticket is empty, has no target order, and nothing is pending or being paid, the
        // guard's links are dropped.
        s.Controller.Taking.Changed += t =>
        {
            if (pending is null && !checkout.IsPaying
                && t.Lines.Count == 0 && t.TargetOrder is null)
                guard.Clear();
        };
    }

    private readonly PosShell _shell;
    private readonly PosSession _s;
    /// <summary>
    /// Shared with every other view of the same session, so links made here are visible to
    /// checkout.
    /// </summary>
    private readonly PosStockReserveGuard _guard;
    private readonly PosStockReserveTexts _t;
    private readonly PosStockUnitTexts _u;
    // Точка этой кассы.
    private readonly string _locationId;
    /// <summary>
    /// Fixed at construction and not recomputed while the sheet stays open.
    /// </summary>
    private readonly string _today;

    private readonly StackPanel _body = new();
    private readonly StackPanel _tabs = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
    private readonly StackPanel _footer = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
    /// <summary>
    /// Changed by tab chips, the back key, the per-location reserve button and a successful submit,
    /// and always followed by a render or a load.
    /// </summary>
    private Tab _tab;

    // Позиция и проверка (резерв)
    private readonly TicketLine? _line;
    /// <summary>
    /// Null when opened without a ticket line. Only the list tab is usable then.
    /// </summary>
    private readonly string? _sku;
    /// <summary>
    /// Null until the first successful stock load. A failed reload keeps the previous value.
    /// </summary>
    private PosProductAvailability? _stock;
    // loading | ready | unavailable | error
    private string _stockState = "loading";
    /// <summary>
    /// Created once and reused on every render, which is why Render detaches them from their old
    /// parent first.
    /// </summary>
    private readonly TextBox _qty, _name, _phone, _until, _note;
    // Точка, на которую ставят.
    private string _atLoc = "";
    /// <summary>
    /// Only matters when the chosen location is not this register's location. It becomes the
    /// WantTransfer flag on submit.
    /// </summary>
    private bool _transfer = true;
    private string? _error;
    /// <summary>
    /// True while a reserve or list action is in flight. It disables the submit, hand-over, release
    /// and mark-sent buttons.
    /// </summary>
    private bool _saving;
    // Готовится до записи — куда бы черновик ни ушёл, попытка одна.
    private string _attemptId = PosStockReserve.NewReservationId();

    // Список
    private IReadOnlyList<PosReservation>? _list;
    /// <summary>
    /// Same state values as _stockState.
    /// </summary>
    private string _listState = "loading";

    /// <summary>
    /// Last title used to build the frame. SetTitle compares against it.
    /// </summary>
    private string? _title;

    internal enum Tab { Stock, Reserve, List, StockAll }

    /// <summary>
    /// The location comes from the ticket, or else from the session. The id is empty when neither
    /// has one. Without a SKU the starting tab is forced to List, whatever was requested. The
    /// LinksChanged subscription lives only while the view is loaded, so the session-long guard
    /// does not keep a closed sheet alive.
    /// </summary>
    private StockReserveView(PosShell shell, TicketLine? line, Tab tab)
    {
        _shell = shell;
        _s = shell.Session;
        _guard = GuardFor(_s);
        _t = PosStockReserveTexts.ForLocale(_s.Locale);
        _u = PosStockUnitTexts.ForLocale(_s.Locale);
        var loc = _s.Controller.Taking.Value.Location ?? _s.CurrentLocation;
        _locationId = loc?.Id ?? "";
        _today = Today(loc);
        _line = line;
        _sku = line is null ? null : PosStockReserve.LineSku(line.ItemId, line.VariantId);
        _tab = _sku is null ? Tab.List : tab;
        _qty = Ux.Input(Ux.Id("pos-reserve-qty"), _t.Quantity, "", false, true, 12);
        _name = Ux.Input(Ux.Id("pos-reserve-name"), _t.CustomerName, "", false, false, 120);
        _phone = Ux.Input(Ux.Id("pos-reserve-phone"), _t.CustomerPhone, "", false, false, 32);
        _until = Ux.Input(Ux.Id("pos-reserve-until"), _t.Until, "", false, false, 10);
        _note = Ux.Input(Ux.Id("pos-reserve-note"), _t.Note, "", false, false, 300);
        ResetDraft();
        SetTitle();
        Loaded += (_, _) => { _guard.LinksChanged += OnLinks; Render(); };
        Unloaded += (_, _) => _guard.LinksChanged -= OnLinks;
    }

    /// <summary>
    /// The only way in. Loads start after the sheet is opened. Stock loads only when there is an
    /// item, and the list loads here only when starting on the list tab; otherwise Switch loads it
    /// on first entry.
    /// </summary>
    internal static StockReserveView Open(PosShell shell, TicketLine? line, Tab tab)
    {
        var v = new StockReserveView(shell, line, tab);
        shell.Open(v, "stock-reserve", SheetPlacement.Right, 600);
        if (v._sku is not null) _ = v.LoadStockAsync();
        if (v._tab == Tab.List) _ = v.LoadListAsync();
        return v;
    }

    /// <summary>
    /// Runs Render on the shell's dispatcher, whichever thread raised the event.
    /// </summary>
    private void OnLinks() => _shell.Dispatcher.BeginInvoke(Render);
    /// <summary>
    /// On the form, back returns to the stock tab and reports the key as handled. On any other tab
    /// it reports it as unhandled.
    /// </summary>
    public bool OnBack()
    {
        if (_tab != Tab.Reserve) return false;
        _tab = Tab.Stock; Render(); return true;
    }
    /// <summary>
    /// Enter submits only on the form tab.
    /// </summary>
    public bool OnEnter()
    {
        if (_tab != Tab.Reserve) return false;
        _ = SubmitAsync();
        return true;
    }

    /// <summary>
    /// An empty owner id is sent when none is known. After a successful load the selected location
    /// is kept if it is still in the list; otherwise the default place relative to this register is
    /// picked. Cancellation is not caught and propagates. Every other failure becomes the
    /// "unavailable" or "error" state and is followed by the final render.
    /// </summary>
    private async Task LoadStockAsync()
    {
        if (_sku is null) return;
        _stockState = "loading"; Render();
        try
        {
            var e = await _s.Auth.Sessions.CurrentOwnerIdAsync(_s.Life) ?? "";
            _stock = await _guard.Client.AvailabilityAsync(e, _sku, _s.Life);
            _stockState = "ready";
            var locs = Locations();
            if (string.IsNullOrEmpty(_atLoc) || !locs.Any(l => SameLoc(l.LocationId, _atLoc)))
                _atLoc = PosStockReserve.DefaultPlace(locs, _locationId) ?? "";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Для пальца «нет сети» и «сервер упал» — это разные слова
            // («Проверьте сеть» против «повторите позже»).
            _stockState = PosStockReserveClient.IsUnavailable(ex) ? "unavailable" : "error";
            _s.Log.Warn("stockReserve", "остатки сети", ex);
        }
        Render();
    }

    /// <summary>
    /// A failed reload leaves the previous _list in place. RenderList then shows the failure
    /// message instead of it.
    /// </summary>
    private async Task LoadListAsync()
    {
        _listState = "loading"; Render();
        try
        {
            var e = await _s.Auth.Sessions.CurrentOwnerIdAsync(_s.Life) ?? "";
            _list = await _guard.Client.ListAsync(e, _locationId, null, _s.Life);
            _listState = "ready";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _listState = PosStockReserveClient.IsUnavailable(ex) ? "unavailable" : "error";
            _s.Log.Warn("stockReserve", "список резервов", ex);
        }
        Render();
    }

    /// <summary>
    /// Case-insensitive, and an empty or null id never matches. Example: "a1" and "A1" match, but
    /// two empty strings do not.
    /// </summary>
    private static bool SameLoc(string? a, string? b) =>
        !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Empty before stock is loaded. Otherwise the locations are ordered relative to this
    /// register's location.
    /// </summary>
    private IReadOnlyList<PosLocationQty> Locations() => _stock is null
        ? Array.Empty<PosLocationQty>()
        : PosStockReserve.SortLocations(_stock.Locations, _locationId);

    /// <summary>
    /// Falls back to the stock's unit when no unit is given.
    /// </summary>
    private string Qty(double n, string? unit = null) =>
        PosStockReserve.FormatQty(n, unit ?? _stock?.Unit, _s.Locale, _u);

    private string Day(string day) => PosStockReserve.FormatDay(day, _s.Locale);

    /// <summary>
    /// Uses the ticket line's name first, then the stock name, then the SKU, skipping empty
    /// strings.
    /// </summary>
    private string ItemName =>
        _line?.Name is { Length: > 0 } lineName ? lineName
        : _stock?.Name is { Length: > 0 } stockName ? stockName
        : _sku ?? "";

    /// <summary>
    /// Customer details come from the current ticket, and the due date is three days after _today.
    /// Quantity is the line's quantity when positive, otherwise 1. A new attempt id is created only
    /// here, so retrying a failed submit reuses the same id.
    /// </summary>
    private void ResetDraft()
    {
        // Клиент из чека, если он есть.
        var cust = _s.Controller.Taking.Value.Customer;
        _name.Text = cust?.Name ?? "";
        _phone.Text = cust?.Phone ?? "";
        _until.Text = PosStockReserve.AddDaysIso(_today, 3);
        _note.Text = "";
        _transfer = true;
        _error = null;
        _qty.Text = (_line is { Quantity: > 0 } ? _line.Quantity : 1)
            .ToString(CultureInfo.InvariantCulture);
        _attemptId = PosStockReserve.NewReservationId();
    }

    /// <summary>
    /// The body, footer and tab panels are reused across frames. They are detached first so the new
    /// frame can take them.
    /// </summary>
    private void SetTitle()
    {
        var t = _tab switch
        {
            Tab.Reserve => _t.TitleReserve,
            Tab.List => _t.TitleList,
            _ => _t.TitleStock,
        };
        // Кадр собираем заново только при смене заголовка.
        if (t == _title) return;
        _title = t;
        Detach(_body, _footer, _tabs);
        Content = PosSheet.Frame($"🔖 {t}", _body, () => _shell.Close(this),
            "pos-reserve-modal", footer: _footer, tabs: _tabs);
    }

    /// <summary>
    /// Order matters. The title and chips are refreshed, then the body and footer are emptied, then
    /// the inputs are detached so RenderForm can place them again. When the stock state is not
    /// ready, the tab draws only its state message and a close button.
    /// </summary>
    private void Render()
    {
        SetTitle();
        RenderTabs();
        _body.Children.Clear();
        _footer.Children.Clear();
        // Поля формы переживают перерисовку — отцепляем их от старого родителя.
        Detach(_qty, _name, _phone, _until, _note);
        switch (_tab)
        {
            case Tab.Stock:
                if (!RenderStockState()) return;
                RenderStock();
                break;
            case Tab.Reserve:
                if (!RenderStockState()) return;
                RenderForm();
                break;
            case Tab.List:
                RenderList();
                break;
        }
    }

    /// <summary>Чипы вкладок под заголовком.</summary>
    private void RenderTabs()
    {
        _tabs.Children.Clear();
        var hasItem = _sku is not null;
        var stock = Ux.Chip(_t.TabStock, _tab == Tab.Stock,
            Ux.Id("pos-reserve-tab-stock"), () => Switch(Tab.Stock));
        stock.IsEnabled = hasItem;
        var reserve = Ux.Chip(_t.TabReserve, _tab == Tab.Reserve,
            Ux.Id("pos-reserve-tab-reserve"), () => Switch(Tab.Reserve));
        reserve.IsEnabled = hasItem;
        var list = Ux.Chip(_t.TabList, _tab == Tab.List,
            Ux.Id("pos-reserve-tab-list"), () => Switch(Tab.List));
        foreach (var c in new Control[] { stock, reserve, list })
        {
            c.Margin = new Thickness(0, 0, 6, 0);
            _tabs.Children.Add(c);
        }
    }

    /// <summary>
    /// Entering the list from another tab reloads it. LoadListAsync renders on its own, so Render
    /// is called only on the other branches.
    /// </summary>
    private void Switch(Tab tab)
    {
        // Без позиции не во что резервировать.
        if (tab != Tab.List && _sku is null) return;
        var was = _tab;
        _tab = tab;
        // Обновляется, только когда открыли — не при каждом щелчке по
        // вкладке.
        if (tab == Tab.List && was != Tab.List) _ = LoadListAsync();
        else Render();
    }

    /// <summary>
    /// false, когда вместо остатков показано состояние: и ложного «всё
    /// забронировано» не видно, и обычной картинки, пока отвечает сеть.
    /// </summary>
    private bool RenderStockState()
    {
        if (_stockState == "loading")
        {
            _body.Children.Add(Ux.Group("pos-reserve-stock-loading",
                Ux.Muted(_t.Loading), _t.Loading));
            Close();
            return false;
        }
        if (_stockState == "unavailable")
        {
            _body.Children.Add(Ux.Muted(_t.Unavailable));
            Close();
            return false;
        }
        if (_stockState == "error")
        {
            var retry = Ux.Button(_t.Retry,
                Ux.Id("pos-reserve-stock-retry"),
                () => _ = LoadStockAsync(), ButtonKind.Quiet);
            _body.Children.Add(Ux.Split(
                ScreenTone.Error(_t.LoadError, "Garvora.Text.Caption"), retry));
            Close();
            return false;
        }
        // Сервер ответил, но позиция без учёта.
        if (_stock?.Tracked == false)
        {
            _body.Children.Add(Ux.Group("pos-reserve-untracked",
                Ux.Muted(_t.Untracked), _t.Untracked));
            Close();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Adds a quiet button that closes this sheet.
    /// </summary>
    private void Close() => _footer.Children.Add(
        Ux.Button(_t.Close, Ux.Id("pos-reserve-close"),
            () => _shell.Close(this), ButtonKind.Quiet));

    // ---------------- Таблица со всех точек (просмотр) ----------------

    private void RenderStock()
    {
        var stockWrap = new StackPanel();
        stockWrap.Children.Add(Ux.Text(ItemName, "Garvora.Text.Body", bold: true));
        var locs = Locations();
        foreach (var l in locs)
        {
            var avail = PosStockReserve.AvailableQty(l);
            var here = SameLoc(l.LocationId, _locationId);
            var sub = $"{_t.ColStock}: {Qty(Math.Max(0, l.Qty))}" + (l.Reserved > 0 ? $" · {_t.ColReserved}: {Qty(l.Reserved)}" : "");
            var row = Ux.Column(2,
                Ux.Text(l.LocationName + (here ? $" · {_t.Here}" : ""), "Garvora.Text.Body"),
                Ux.Group($"pos-reserve-reserved-{l.LocationId}", Ux.Caption(sub), sub));
            var availCell = Ux.Group($"pos-reserve-avail-{l.LocationId}",
                avail > 0 ? Ux.Text(Qty(avail), "Garvora.Text.Body", bold: true)
                          : ScreenTone.Toned(Qty(avail), "Pos.DangerText", "Garvora.Text.Caption", true),
                $"{_t.ColAvailable}: {Qty(avail)}");
            var act = Ux.Button(_t.ReserveAt, Ux.Id("pos-reserve-pick-" + l.LocationId),
                () => { _atLoc = l.LocationId; _tab = Tab.Reserve; Render(); },
                enabled: avail > 0);
            act.Margin = new Thickness(8, 0, 0, 0);
            var right = Ux.Row(availCell, act);
            right.VerticalAlignment = VerticalAlignment.Center;
            var row2 = Ux.Split(row, right);
            row2.Margin = new Thickness(0, 6, 0, 6);
            stockWrap.Children.Add(Ux.Group("pos-reserve-loc-" + l.LocationId, row2, l.LocationName));
            stockWrap.Children.Add(Ux.Divider());
        }
        // Also shown when there are no locations, since All is true on an empty list.
        if (locs.All(l => PosStockReserve.AvailableQty(l) <= 0)) stockWrap.Children.Add(Ux.Muted(_t.Nowhere));

        _body.Children.Add(Ux.Group("pos-reserve-stock", stockWrap, _t.TitleStock));
        _footer.Children.Add(Spaced(Ux.Button("↻ " + _t.Refresh,
            Ux.Id("pos-reserve-stock-refresh"), () => _ = LoadStockAsync(), ButtonKind.Quiet)));
        Close();
    }

    // ---------------- На какой точке делают ----------------

    private PosLocationQty? Chosen => Locations().FirstOrDefault(l => SameLoc(l.LocationId, _atLoc));

    /// <summary>
    /// Location chips are offered only where something is available, and this register's location
    /// is labelled as here. The transfer toggle and its hint appear only for another location.
    /// Submit stays disabled while saving, without a chosen location or ticket line, or while the
    /// ticket is being submitted.
    /// </summary>
    private void RenderForm()
    {
        var form = new StackPanel();
        form.Children.Add(Ux.Text(ItemName, "Garvora.Text.Body", bold: true));

        var where = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
        foreach (var l in Locations())
        {
            if (PosStockReserve.AvailableQty(l) <= 0) continue;
            var text = $"{(SameLoc(l.LocationId, _locationId) ? _t.Here : l.LocationName)} · {Qty(PosStockReserve.AvailableQty(l))}";
            where.Children.Add(Spaced(Ux.Chip(text, SameLoc(l.LocationId, _atLoc),
                Ux.Id("pos-reserve-at-" + l.LocationId), () => { _atLoc = l.LocationId; Render(); })));
        }
        form.Children.Add(Ux.Labeled(_t.Place, where));
        var chosen = Chosen;
        if (chosen is not null)
            form.Children.Add(Ux.Caption(PosStockReserve.Fill(_t.AvailableHint,
                ("qty", Qty(PosStockReserve.AvailableQty(chosen))))));
        if (chosen is not null && !SameLoc(chosen.LocationId, _locationId))
        {
            var transfer = Ux.Chip(_t.Transfer, _transfer,
                Ux.Id("pos-reserve-transfer"), () => { _transfer = !_transfer; Render(); });
            var hint = Ux.Caption(PosStockReserve.Fill(
                _transfer ? _t.TransferHint : _t.PickupThere,
                ("place", chosen.LocationName)));
            var panel = new Border { Child = Ux.Column(4, transfer, hint), Margin = new Thickness(0, 4, 0, 4) };
            PosStyleExtensions.Pos(panel, "Pos.Surface");
            form.Children.Add(panel);
        }

        form.Children.Add(Ux.Labeled(_t.Quantity, _qty));
        form.Children.Add(Ux.Labeled(_t.CustomerName, _name));
        form.Children.Add(Ux.Labeled(_t.CustomerPhone, _phone));
        form.Children.Add(Ux.Labeled(_t.Until, _until));
        form.Children.Add(Ux.Caption(_t.UntilHint));
        form.Children.Add(Ux.Labeled(_t.Note, _note));
        if (_error is { } err)
            form.Children.Add(Ux.Group("pos-reserve-error", ScreenTone.Error(err, "Garvora.Text.Caption"), err));

        _body.Children.Add(Ux.Group("pos-reserve-form", form, _t.TitleReserve));
        _footer.Children.Add(Spaced(Ux.Button(_t.TabStock,
            Ux.Id("pos-reserve-back"), () => Switch(Tab.Stock), ButtonKind.Quiet)));
        _footer.Children.Add(Ux.Button(_t.Submit, Ux.Id("pos-reserve-submit"),
            () => _ = SubmitAsync(), ButtonKind.Primary,
            enabled: !_saving && chosen is not null && _line is not null && !_s.Controller.Taking.Value.Submitting));
    }

    /// <summary>
    /// _saving stops a second submit while one is running. Validation gets today's date and the
    /// quantity available at the chosen location, or null when there is none. A validation error is
    /// shown without any request.
    /// </summary>
    private async Task SubmitAsync()
    {
        if (_sku is null || _line is null || _saving) return;
        var chosen = Chosen;
        var quantity = PosStockReserve.ParseQty(_qty.Text);
        var until = (_until.Text ?? "").Trim();
        var error = PosStockReserve.Validate(
            new PosReserveDraft(_atLoc, quantity, _name.Text ?? "", until), _today,
            chosen is null ? null : PosStockReserve.AvailableQty(chosen));
        if (error is { } e)
        {
            _error = PosStockReserve.ErrorText(_t, e);
            Render();
            return;
        }
        // Rendering before the await shows the submit button disabled while the request runs.
        _error = null;
        _saving = true;
        Render();
        var elsewhere = chosen is not null && !SameLoc(chosen.LocationId, _locationId);
        try
        {
            var ownerId = await _s.Auth.Sessions.CurrentOwnerIdAsync(_s.Life) ?? "";
            // WantTransfer is set only for another location with the toggle on. RequestedBy
            // prefers a non-empty operator name and otherwise uses the signed-in user's name.
            var result = await _guard.Client.ReserveAsync(new PosReserveInput(
                ownerId, _locationId, _attemptId, _atLoc,
                _line.ItemId, _line.VariantId, ItemName, quantity,
                _name.Text ?? "", _phone.Text, until, _note.Text,
                WantTransfer: elsewhere && _transfer,
                RequestedBy: _s.Operator.Value.Operator?.Name is { Length: > 0 } n ? n : _s.Me.Value?.Name), _s.Life);
            // A refusal from the server is not an exception. Tracked items report the amount left,
            // clamped at zero, so a null Available shows as 0. Stock is then reloaded, and that
            // reload renders the form with the error.
            if (!result.Reserved)
            {
                // Склад не встал — и локально ничего не держим.
                _error = result.Tracked
                    ? PosStockReserve.Fill(_t.ErrShort, ("qty", Qty(Math.Max(0,
                          result.Available ?? 0))))
                    : _t.ErrUntracked;
                _saving = false;
                _ = LoadStockAsync();
                return;
            }
            // Uses the location name when known, otherwise the raw location id.
            var place = chosen?.LocationName is { Length: > 0 } p ? p : _atLoc;
            _s.ShowFlash(PosStockReserve.Fill(_t.ReservedToast,
                ("name", (_name.Text ?? "").Trim()), ("date", Day(until)),
                ("place", place))
                + (elsewhere && _transfer ? " · " + PosStockReserve.Fill(_t.TransferToast,
                    ("place", place)) : ""));
            // After success the form is cleared with a new attempt id and the view moves to the
            // list. Both stock and list reload, and each load renders.
            ResetDraft();
            _saving = false;
            _tab = Tab.List;
            _ = LoadStockAsync();
            _ = LoadListAsync();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _s.Log.Warn("stockReserve", "резерв не встал", ex);
            // A network failure, an HTTP 409 and any other error each get their own message.
            _error = PosStockReserveClient.IsUnavailable(ex) ? _t.Unavailable
                : PosStockReserveClient.StatusOf(ex) == 409 ? _t.ErrTooMany
                : _t.ErrSave;
            _saving = false;
            Render();
        }
    }

    // ---------------- Мои резервы ----------------

    private void RenderList()
    {
        _footer.Children.Add(Spaced(Ux.Button("↻ " + _t.Refresh,
            Ux.Id("pos-reserve-list-refresh"), () => _ = LoadListAsync(), ButtonKind.Quiet,
            enabled: _listState != "loading")));
        Close();

        if (_listState == "loading" && _list is null)
        {
            _body.Children.Add(Ux.Muted(_t.Loading));
            return;
        }
        if (_listState == "unavailable")
        {
            _body.Children.Add(Ux.Muted(_t.Unavailable));
            return;
        }
        if (_listState == "error")
        {
            var retry = Ux.Button(_t.Retry,
                Ux.Id("pos-reserve-list-retry"),
                () => _ = LoadListAsync(), ButtonKind.Quiet);
            _body.Children.Add(Ux.Split(
                ScreenTone.Error(_t.LoadError, "Garvora.Text.Caption"), retry));
            return;
        }
        if (_list is not { Count: > 0 })
        {
            _body.Children.Add(Ux.Group("pos-reserve-list-empty", Ux.Muted(_t.ListEmpty), _t.ListEmpty));
            return;
        }

        // Reservations are split into here, to-send and mine groups relative to this register's
        // location.
        var groups = PosStockReserve.Group(_list, _locationId);
        var wrap = new StackPanel();
        // While the ticket is being submitted, hand-over is disabled.
        bool locked = _s.Controller.Taking.Value.Submitting;
        // Hand-over is also disabled for a reservation already linked to the ticket. The status
        // shows a sent transfer with its source location, or the origin location when reserved
        // elsewhere, or nothing.
        Section("here", _t.GroupHere, groups.Here, r => ReservationRow(r,
            [
                Ux.Button(_t.HandOver, Ux.Id("pos-reserve-handover-" + r.Id),
                    () => _ = HandOverAsync(r), ButtonKind.Primary, enabled: !_saving && !locked && !_guard.IsLinked(r.Id)),
                Ux.Button(_t.Release, Ux.Id("pos-reserve-release-" + r.Id),
                    () => _ = ActAsync(r, "release"), ButtonKind.Normal, enabled: !_saving),
            ],
            r.Transfer is { Sent: true } t
                ? $"{_t.StatusSent} · {PosStockReserve.Fill(_t.FromPlace, ("place", t.SourceLocationName))}"
                : !SameLoc(r.FromLocationId, _locationId)
                    ? PosStockReserve.Fill(_t.FromPlace, ("place", r.FromLocationName))
                    : null), wrap);
        // Reservations this location must ship. They can be marked sent, opened in the web admin,
        // or rejected, which is a release.
        Section("toSend", _t.GroupToSend, groups.ToSend, r => ReservationRow(r,
            [
                Ux.Button(_t.MarkSent, Ux.Id("pos-reserve-sent-" + r.Id),
                    () => _ = ActAsync(r, "sent"), ButtonKind.Primary, enabled: !_saving),
                Ux.Button(_t.OpenTransfer + " ↗", Ux.Id("pos-reserve-transfer-link-" + r.Id),
                    () => OpenTransferPage(), ButtonKind.Quiet),
                Ux.Button(_t.Release, Ux.Id("pos-reserve-reject-" + r.Id),
                    () => _ = ActAsync(r, "release"), ButtonKind.Normal, enabled: !_saving),
            ],
            PosStockReserve.Fill(_t.ToPlace, ("place", r.Transfer?.ToLocationName ?? ""))), wrap);
        // Reservations whose status is a transfer, requested or sent, show that state with the
        // source location. Otherwise the status names the pickup location.
        Section("mine", _t.GroupMine, groups.Mine, r => ReservationRow(r,
            [
                Ux.Button(_t.Release, Ux.Id("pos-reserve-cancel-" + r.Id),
                    () => _ = ActAsync(r, "release"), ButtonKind.Normal, enabled: !_saving),
            ],
            r.Transfer is { } t
                ? (t.Sent ? _t.StatusSent : _t.StatusRequested) + " · "
                    + PosStockReserve.Fill(_t.FromPlace, ("place", t.SourceLocationName))
                : PosStockReserve.Fill(_t.StatusPickup, ("place", r.AtLocationName))), wrap);

        _body.Children.Add(Ux.Group("pos-reserve-list", wrap, _t.TitleList));
    }

    /// <summary>
    /// An empty group adds nothing, not even its heading. Each row is followed by a divider.
    /// </summary>
    private static void Section(string key, string heading, IReadOnlyList<PosReservation> items,
        Func<PosReservation, Control> render, StackPanel into)
    {
        if (items.Count == 0) return;
        var inner = new StackPanel { Margin = new Thickness(0, 4, 0, 8) };
        inner.Children.Add(Ux.Section(heading));
        foreach (var r in items)
        {
            inner.Children.Add(render(r));
            inner.Children.Add(Ux.Divider());
        }
        into.Children.Add(Ux.Group("pos-reserve-group-" + key, inner, heading));
    }

    /// <summary>
    /// Due text and tone come from comparing the due date with _today. The tone "danger" maps to an
    /// error pill, "warning" to a warning pill, and anything else to info. Customer phone, note and
    /// author are appended only when present.
    /// </summary>
    private Control ReservationRow(PosReservation r, IReadOnlyList<Button> actions, string? status)
    {
        var row = new StackPanel { Margin = new Thickness(0, 6, 0, 6) };
        var (due, tone) = PosStockReserve.Due(_t, _today, r.Until);
        var line = new WrapPanel();
        line.Children.Add(Spaced(Ux.Text(r.ItemName, "Garvora.Text.Body", bold: true)));
        line.Children.Add(Spaced(Ux.Text("× " + Qty(r.Qty), "Garvora.Text.Body")));
        line.Children.Add(Spaced(Ux.Pill($"{Day(r.Until)} · {due}",
            tone switch { "danger" => BannerTone.Error, "warning" => BannerTone.Warning, _ => BannerTone.Info })));
        if (status is not null)
            line.Children.Add(Spaced(ScreenTone.Pill(status, "Pos.TextMuted", "Pos.DisabledBg")));
        row.Children.Add(line);

        var who = r.CustomerName
            + (r.CustomerPhone is { } ph ? " · " + ph : "")
            + (r.Note is { } n ? " · " + n : "")
            + (r.ByName is { } by ? " · " + by : "");
        row.Children.Add(Ux.Caption(who));

        var actionRow = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        foreach (var a in actions) actionRow.Children.Add(Spaced(a));
        row.Children.Add(actionRow);
        return Ux.Group("pos-reserve-row-" + r.Id, row, r.ItemName);
    }

    // ---------------- Действия ----------------

    private async Task HandOverAsync(PosReservation r)
    {
        if (_s.Controller.Taking.Value.Submitting) return;
        if (!await _s.Controller.AddReservedLineAsync(r.ItemId, r.VariantId, r.Qty, _s.Life))
        {
            _s.ShowFlash(_t.HandOverFailed);
            return;
        }
        _guard.Link(new PosReserveLink(r.Id, r.AtLocationId, r.Sku, r.CustomerName));
        _s.ShowFlash(PosStockReserve.Fill(_t.HandedToast, ("item", r.ItemName),
            ("name", r.CustomerName)));
        _shell.Close(this);
    }

    /// <summary>
    /// Release asks for an irreversible confirmation, and every other action asks through a plain
    /// dialog with a cancel button. Declining either one leaves everything unchanged.
    /// </summary>
    private async Task ActAsync(PosReservation r, string action)
    {
        if (action == "release" && !await GarvoraDialogs.ConfirmIrreversibleAsync(this, _t.TitleList,
            PosStockReserve.Fill(_t.ConfirmRelease, ("item", r.ItemName), ("name", r.CustomerName)),
            _t.Release, Ux.Id("pos-reserve-confirm")))
            return;
        if (action != "release" && !await GarvoraDialogs.ShowAsync(this, new GarvoraDialog
        {
            Title = _t.TitleList,
            Content = GarvoraDialogs.Message(PosStockReserve.Fill(_t.ConfirmSent,
                ("item", r.ItemName), ("place", r.Transfer?.ToLocationName ?? ""))),
            PrimaryText = _t.MarkSent,
            SecondaryText = PosAppStrings.PosCancel,
        }.TestId(Ux.Id("pos-reserve-confirm"))))
            return;

        // On success the list reloads and renders itself. On failure _saving is cleared and the
        // view is redrawn, so the buttons come back.
        _saving = true;
        Render();
        try
        {
            var ownerId = await _s.Auth.Sessions.CurrentOwnerIdAsync(_s.Life) ?? "";
            await _guard.Client.ActionAsync(ownerId, _locationId, r.Id,
                r.AtLocationId, action, _s.Life);
            _s.ShowFlash(action == "release" ? _t.ReleasedToast
                : PosStockReserve.Fill(_t.SentToast, ("place", r.Transfer?.ToLocationName ?? "")));
            _saving = false;
            _ = LoadListAsync();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _s.Log.Warn("stockReserve", action, ex);
            _s.ShowFlash(_t.ErrSave);
            _saving = false;
            Render();
        }
    }

    /// <summary>
    /// Перевод между точками ведут на странице склада в веб-админке:
    /// открываем её в браузере.
    /// </summary>
    private void OpenTransferPage()
    {
        var url = _s.Auth.Sessions.Brand.AdminWebBase.TrimEnd('/')
            + "/" + Uri.EscapeDataString(_s.Locale) + "/inventory?tab=network";
        try
        {
            using var process = System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or InvalidOperationException or PlatformNotSupportedException)
        {
            _s.ShowFlash(PosAppStrings.WinDesignBrowserFailed(url));
        }
    }

    /// <summary>
    /// Sets an 8 right and 4 bottom margin and returns the same control, so it can be used inline.
    /// </summary>
    private static T Spaced<T>(T e) where T : Control { e.Margin = new Thickness(0, 0, 8, 4); return e; }

    /// <summary>
    /// Clears the parent slot for Panel, Decorator and ContentControl parents. Controls with any
    /// other parent, or none, are left as they are.
    /// </summary>
    private static void Detach(params Control[] els)
    {
        foreach (var e in els)
        {
            switch (e.Parent)
            {
                case Panel p: p.Children.Remove(e); break;
                case Decorator d: d.Child = null; break;
                case ContentControl cc: cc.Content = null; break;
            }
        }
    }
}
