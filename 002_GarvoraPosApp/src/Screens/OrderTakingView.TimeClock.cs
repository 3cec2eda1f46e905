/*
 * Adds command-palette handlers and helpers to the order screen for service windows, the staff
 * time clock, the shift-tasks chip, SKU variant choice, network stock and reserve, stock tools,
 * tax-free and training mode. Most groups are a PosCommandHandler built from delegates that add
 * facts to the command context, give a label, run the command and give a hint. The run delegate
 * returns false for ids it does not own. The time-clock, shift-tasks and tax-free models are
 * created on first use, cached in fields and redraw the screen through QueueRender. Print-queue
 * polling is throttled by a timestamp and a busy flag, and training toggling is guarded by its own
 * busy flag.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Orders.Shift;
using Garvora.Orders.Taking;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.DaySummary;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Money.TaxFree;
using Garvora.Pos.Service.PrintQueue;
using Garvora.Pos.Service.StockTools;
using Garvora.Pos.Service.Training;
using Garvora.Pos.Taking;
using Garvora.UI.Controls;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Pos.ShiftTasks;
using Garvora.Pos.TimeClock;
using Garvora.Pos.App.Session;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    /// <summary>
    /// Hint text for service commands: only printQueueOpen and adScreen have one, so webLinks and
    /// unknown ids get null.
    /// </summary>
    private string ServiceHint(string id) => id switch
    {
        "printQueueOpen" => PrintQueueTexts.ForLocale(Session.Locale).NeedBridge,
        "adScreen" => Garvora.Pos.Service.AdScreen.AdScreenTexts.ForLocale(Session.Locale).Offline,
        _ => null,
    };

    /// <summary>
    /// Returns true only for the three service ids it owns. Each case closes the ticket sheet
    /// first, then starts its async opener without awaiting it.
    /// </summary>
    private bool ServiceRun(string id)
    {
        switch (id)
        {
            case "printQueueOpen":
                CloseTicketSheet();
                OpenPrintQueueAsync();
                return true;
            case "webLinks":
                CloseTicketSheet();
                OpenWebLinksAsync();
                return true;
            case "adScreen":
                CloseTicketSheet();
                OpenAdScreenAsync();
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The probe flag is passed through to the bridge; note that DeviceLinkAsync takes the token
    /// first and probe second.
    /// </summary>
    private Task<Garvora.Print.Bridge.BridgeLink> PrintBridgeLinkAsync(bool probe, CancellationToken ct)
        => Session.Bridge.DeviceLinkAsync(ct, probe);

    /// <summary>
    /// A new jobs client is built on every call, and its transport resolves the bridge link through
    /// the delegate each time it needs one.
    /// </summary>
    private BridgeJobsClient PrintJobs(bool probe)
        => new(new BridgeLinkJobsTransport(ct => PrintBridgeLinkAsync(probe, ct)));

    /// <summary>Опрос очереди печати не чаще <see cref="PrintQueuePoll"/> и не внахлёст.</summary>
    private void MaybePollPrintQueue()
    {
        // Skips the poll while one is already running or while less than PrintQueuePoll has
        // passed. The timestamp is taken at the start, so the interval counts from when the last
        // poll began, not when it ended.
        if (_pqPolling || DateTime.UtcNow - _pqPolledAt < PrintQueuePoll) return;
        _pqPolling = true;
        _pqPolledAt = DateTime.UtcNow;
        // Runs without awaiting; the finally block in PollPrintQueueAsync is what clears
        // _pqPolling again.
        PollPrintQueueAsync();
    }

    private async Task PollPrintQueueAsync()
    {
        try
        {
            var read = await PrintJobs(false).ListAsync(Session.Life);
            // An unreachable bridge counts as zero waiting jobs, so the badge drops to nothing
            // rather than keeping a stale count.
            int waiting = read.Reachable ? read.Jobs.Count : 0;
            // Redraws only when the count actually changed; this early return still runs the
            // finally block.
            if (waiting == _pqWaiting) return;
            _pqWaiting = waiting;
            QueueRender();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Reset on success, cancellation or any other exception, so a failed poll never blocks
            // later ones.
            _pqPolling = false;
        }
    }

    /// <summary>
    /// Returns whether the system browser opened; callers show the URL in a flash when it did not.
    /// </summary>
    private bool OpenInBrowser(string url) => new Garvora.Auth.UI.SystemBrowser(_shell.Window.Log).Open(url);

    /// <summary>
    /// Vertical scrolling appears only past maxHeight (520 by default); horizontal scrolling is
    /// off, so content is laid out to the available width.
    /// </summary>
    private static Control Scrolled(Control content, double maxHeight = 520) => new ScrollViewer
    {
        Content = content,
        MaxHeight = maxHeight,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
    };

    private Garvora.Pos.TimeClock.PosTimeClockTexts ClockTexts => Garvora.Pos.TimeClock.PosTimeClockTexts.ForLocale(Session.Locale);

    // ─── Смена: чеклист «Задачи смены» ────────────────────────────────────────────
    private Garvora.Pos.ShiftTasks.PosShiftTasksTexts TasksTexts => Garvora.Pos.ShiftTasks.PosShiftTasksTexts.ForLocale(Session.Locale);

    /// <summary>Команды часов: отметка прихода/ухода и перерыв.</summary>
    private PosCommandHandler ShiftCommands() => new(ShiftFacts, ShiftLabel, ShiftRun, null);

    /// <summary>Вход под личной учёткой, а не под станцией.</summary>
    private bool PersonalLogin => Session.Me.Value is { IsPersonName: true } && !Session.StationMode.Value;

    /// <summary>
    /// forBreak selects the break route instead of the clock-in route; the result can be null when
    /// no route applies.
    /// </summary>
    private PosClockRoute? ClockRoute(bool forBreak)
        => PosTimeClock.Route(Session.CanHallAdmin, PersonalLogin, Session.Me.Value?.Role, forBreak);

    /// <summary>
    /// clock.hall is true when clocking goes through the hall route; clock.self is true when breaks
    /// use the self route.
    /// </summary>
    private PosCommandContext ShiftFacts(PosCommandContext ctx)
        => ctx.With("clock.hall", ClockRoute(false) == PosClockRoute.Hall)
              .With("clock.self", ClockRoute(true) == PosClockRoute.Self);

    private string ShiftLabel(string id) => id switch
    {
        "staffTimeClock" => $"🕐 {ClockTexts.Clock}",
        "staffBreak" => $"☕ {ClockTexts.Break}",
        _ => null,
    };

    /// <summary>
    /// staffTimeClock follows the computed clock route and falls back to Self when Route returns
    /// null. staffBreak always opens the self route.
    /// </summary>
    private bool ShiftRun(string id)
    {
        switch (id)
        {
            case "staffTimeClock":
                CloseTicketSheet();
                OpenTimeClock(ClockRoute(false) ?? PosClockRoute.Self);
                return true;
            case "staffBreak":
                CloseTicketSheet();
                OpenTimeClock(PosClockRoute.Self);
                return true;
            default:
                return false;
        }
    }

    /// <summary>Часовой пояс точки; без него — локальный.</summary>
    private TimeZoneInfo PointZone => ShiftLogic.ZoneOf(_ui.Location?.PointRules?.Timezone, TimeZoneInfo.Local);

    /// <summary>
    /// The PIN rule depends on both the signed-in user's role and the current operator's role.
    /// </summary>
    private bool ClockPinRequired => PosTimeClock.PinRequired(Session.Me.Value?.Role, Session.Operator.Value.Operator?.Role);

    /// <summary>
    /// Built once and cached in _timeClock. Location id, point zone and PIN requirement are passed
    /// as delegates, so they are read at each use rather than fixed at creation.
    /// </summary>
    private PosTimeClockFlow TimeClockFlow => _timeClock ??= new PosTimeClockFlow(
        new PosTimeClockClient(Garvora.Pos.Money.MoneyApi.Of(Session.StaffApi), Session.StaffApi.GetAsync,
            () => (_ui.Location ?? Session.CurrentLocation)?.Id),
        ClockPeopleAsync,
        Session.CloudReachable,
        () => PointZone,
        () => ClockPinRequired);

    /// <summary>Кого можно отметить: для своего маршрута — только себя, иначе — сотрудников с учёткой.</summary>
    private async Task<IReadOnlyList<ClockPerson>> ClockPeopleAsync(CancellationToken ct)
    {
        // The list depends on the route the flow is currently showing, so it must be read after
        // OpenTimeClock has set that route.
        if (TimeClockFlow.Ui.Route == PosClockRoute.Self)
        {
            var me = Session.Me.Value;
            // With no signed-in user the self route offers nobody.
            if (me is null) return Array.Empty<ClockPerson>();
            return [new ClockPerson(me.Sub, me.Name, me.Role)];
        }
        // ConfigureAwait(false) lets the rest of this method run off the UI thread; nothing below
        // touches UI state.
        var staff = await Session.Staff.EmployeesAsync(Session.Life).ConfigureAwait(false);
        // Employees without a Sub are dropped, and a null name becomes an empty string.
        return staff.Where(e => !string.IsNullOrWhiteSpace(e.Sub))
                    .Select(e => new ClockPerson(e.Sub, e.Name ?? "", e.Role))
                    .ToList();
    }

    /// <summary>
    /// The last argument is true only for the hall route when no PIN is required.
    /// </summary>
    private void OpenTimeClock(PosClockRoute route)
        => TimeClockView.Open(_shell, TimeClockFlow, ClockTexts, route, route == PosClockRoute.Hall && !ClockPinRequired);

    /// <summary>Логика чеклиста (<see cref="PosShiftTasksFlow"/>); изменения перерисовывают экран.</summary>
    private PosShiftTasksFlow ShiftTasksFlow
    {
        get
        {
            // Later calls return the same flow, so the Changed subscription below is attached only
            // once.
            if (_shiftTasks is not null) return _shiftTasks;
            _shiftTasks = new PosShiftTasksFlow(
                new PosShiftTasksClient(Garvora.Pos.Money.MoneyApi.Of(Session.StaffApi)),
                Session.CloudReachable);
            // Changed may be raised off the UI thread, so the redraw is dispatched onto it.
            _shiftTasks.Changed += () => DispatcherCompat.BeginInvoke(Dispatcher.UIThread, QueueRender);
            return _shiftTasks;
        }
    }

    /// <summary>Чип «Задачи смены» с числом незакрытых на сегодня задач. Null — чип в этом виде
    /// не показывается или точка неизвестна.</summary>
    private Control ShiftTasksChip()
    {
        // Returns null when the current view does not show this chip.
        if (!Garvora.Pos.ShiftTasks.PosShiftTasks.ChipShown(_ui.View)) return null;
        // Uses the screen's location and falls back to the session's current location; with
        // neither there is no chip.
        string loc = _ui.Location?.Id ?? Session.CurrentLocation?.Id;
        if (loc is null) return null;

        var flow = ShiftTasksFlow;
        // LoadAsync is not awaited. The chip renders from the current board now and redraws when
        // Changed fires after the load.
        if (flow.Due(loc))
        {
            flow.LoadAsync(loc);  // фоновое обновление приедет в Changed
        }
        var now = DateTimeOffset.UtcNow;

        // Незакрытые считаются на СЕГОДНЯ в часовом поясе точки.
        var zone = PointZone;
        // "Today" is the date in the point's zone. For example, 22:30 UTC in a UTC+3 zone is 01:30
        // on the next day, so that day's tasks are counted.
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, zone).DateTime);
        // The same zone is passed so that task due times are compared against the same day
        // boundary.
        int due = Garvora.Pos.ShiftTasks.PosShiftTasks.OpenCount(flow.Ui.Board, today, zone);

        var t = TasksTexts;
        // " · N" is appended and the chip is marked selected only when due > 0. For example, due =
        // 3 gives "📋 {Chip} · 3", and due = 0 gives just "📋 {Chip}".
        return Ux.Chip($"📋 {t.Chip}{(due > 0 ? " · " + due.ToString(CultureInfo.CurrentCulture) : "")}",
            selected: due > 0, testId: Ux.Id("pos-chip-shift-tasks"), onClick: () =>
        {
            // The window receives the same flow, location and zone that the chip used, plus
            // OpenTasksOnSite as the web fallback.
            ShiftTasksView.Open(_shell, flow, TasksTexts, loc, zone, OpenTasksOnSite);
        });
    }

    /// <summary>Открывает «Задачи смены» в веб-панели; если браузер не открылся — ссылка во флеше.</summary>
    private void OpenTasksOnSite()
    {
        // The base has any trailing slash trimmed, then "/{locale}/tasks/" is added. For example,
        // a base of "X/" with locale "ru" gives "X/ru/tasks/".
        string url = Session.Auth.Sessions.Brand.AdminWebBase.TrimEnd('/') + "/" + Session.Locale + "/tasks/";
        if (!new Garvora.Auth.UI.SystemBrowser(_shell.Window.Log).Open(url))
            Session.ShowFlash(PosShiftTasksTexts.Fill(TasksTexts.OpenSiteFailed, "url", url));
    }

    private PosSkuPickTexts SkuTexts => PosSkuPickTexts.ForLocale(Session.Locale);

    /// <summary>Команда выбора варианта (`sku.*`): есть ли строка, формат и можно ли её править.
    /// Подсказка объясняет, почему команда недоступна.</summary>
    private PosCommandHandler SkuCommands() => new(
        ctx => {
            // The selected line is read each time the context is built, so the target, matrix and
            // editable facts follow the current selection.
            var line = SelectedLine();
            return ctx.With("sku.screen", true)
                      .With("sku.target", line is not null)
                      .With("sku.matrix", line is not null && Ctl.HasSkuMatrix(line.ItemId))
                      .With("sku.editable", line is not null && Ctl.SkuLineEditable(line));
        },
        id => id == "skuPick" ? $"🎨 {SkuTexts.Command}" : null,
        id =>
        {
            // Only skuPick is handled; the picker runs without awaiting after the sheet closes.
            if (id != "skuPick") return false;
            CloseTicketSheet();
            SkuPickAsync();
            return true;
        },
        id => id == "skuPick" ? PosSkuPickCommands.WhyOff(CommandContext()) switch
        {
            PosSkuPickCommands.Why.NoMatrix => SkuTexts.CommandNoMatrix,
            PosSkuPickCommands.Why.Locked => SkuTexts.CommandLocked,
            _ => null,
        } : null);

    /// <summary>
    /// Checks the line, loads its variant data, shows the picker and flashes the result. Each
    /// failure step flashes its own text and stops.
    /// </summary>
    private async Task SkuPickAsync()
    {
        var t = SkuTexts;
        var line = SelectedLine();
        // Editability is checked again at run time, not only in the command context.
        if (line is null || !Ctl.SkuLineEditable(line)) { Session.ShowFlash(t.LineNotEditable); return; }

        // Null data means the variant data could not be loaded.
        var data = await Ctl.SkuPickDataAsync(line.ItemId, Session.Life);
        if (data is null) { Session.ShowFlash(t.LoadFailed); return; }

        // The change callback applies the SKU to the line and returns null on success or a failure
        // text, which the picker shows.
        var c = await SkuPickView.ShowAsync(this, data, line.VariantId, _ui.Currency, t, Ctl,
            // null — принято; иначе — причина отказа.
            async ch =>
            {
                var r = await Ctl.ChangeLineSkuAsync(line.LineId, ch, Session.Life);
                return r.Ok ? null : SerialCaptureView.FailText(r, Session.Locale);
            });
        // A flash is shown only when the picker returns a choice. The name is the item name alone,
        // or "item · label" when the choice has a label.
        if (c is not null)
            Session.ShowFlash(PosSkuPickTexts.Fill(t.Changed, "name",
                string.IsNullOrEmpty(c.Label) ? data.Name : $"{data.Name} · {c.Label}"));
    }

    // ─── Сетевое наличие + резерв: два окна из команд палитры ───
    private Garvora.Pos.Service.StockReserve.PosStockReserveTexts ReserveT =>
        Garvora.Pos.Service.StockReserve.PosStockReserveTexts.ForLocale(Session.Locale);

    /// <summary>Выделенная строка с количеством больше нуля; иначе null.</summary>
    private TicketLine ReserveLine()
    {
        // Lines with zero or negative quantity count as no selection for stock commands.
        var line = SelectedLine();
        return line is { } l && l.Quantity > 0 ? l : null;
    }

    /// <summary>
    /// stockReserve.selectedLine tells the palette whether a usable line is selected.
    /// </summary>
    private PosCommandHandler StockReserveCommands() => new(
        ctx => ctx.With("stockReserve.on", true).With("stockReserve.selectedLine", ReserveLine() is not null),
        id => id switch
        {
            "networkStock" => $"📍 {ReserveT.CmdNetwork}",
            "stockReserve" => $"🔖 {ReserveT.CmdReserve}",
            _ => null,
        },
        id =>
        {
            // Only the two stock ids are handled here; anything else goes to other handlers.
            if (id != "networkStock" && id != "stockReserve") return false;
            var line = ReserveLine();
            // networkStock with no usable line is treated as handled but opens nothing; the hint
            // explains why.
            if (id == "networkStock" && line is null) return true;
            CloseTicketSheet();
            // With a line, the reserve window opens on that line's Stock tab. stockReserve with no
            // line opens the StockAll tab.
            StockReserveView.Open(_shell, line,
                line is null ? StockReserveView.Tab.StockAll : StockReserveView.Tab.Stock);
            return true;
        },
        // Сетевое наличие без строки не открывается — подсказка объясняет почему.
        id => id == "networkStock" && ReserveLine() is null ? ReserveT.HintNoLine : null);

    private PosStockToolsTexts StockTexts => PosStockToolsTexts.ForLocale(Session.Locale);

    /// <summary>Складские инструменты открываются в браузере.</summary>
    private PosCommandHandler StockToolsCommands() => new(
        ctx => ctx.With("stockTools.on", true),
        id => id == "stockTools" ? $"🏬 {StockTexts.Stock}" : null,
        id =>
        {
            // Only stockTools is handled; the URL is built from the brand's admin web base and the
            // locale.
            if (id != "stockTools") return false;
            CloseTicketSheet();
            string url = PosStockTools.Url(Session.Auth.Sessions.Brand.AdminWebBase, Session.Locale);
            // If the browser cannot open, the URL is shown in a flash instead.
            if (!OpenInBrowser(url))
                Session.ShowFlash(PosAppStrings.WinDesignBrowserFailed(url));
            return true;
        },
        id => id == "stockTools" ? StockTexts.NewTab : null);

    /// <summary>Модель tax-free: создаётся при первом обращении и сразу привязывается к окну.</summary>
    private PosTaxFreeModel TaxFree
    {
        get
        {
            // Attach runs only when the model is first created, so the view is bound to it once.
            if (_taxFree is not null) return _taxFree;
            _taxFree = new PosTaxFreeModel(Session, OpenInBrowser);
            TaxFreeView.Attach(_shell, _taxFree);
            return _taxFree;
        }
    }

    /// <summary>
    /// Tax-free is available whenever a location is known, from the screen or the session.
    /// </summary>
    private PosCommandHandler TaxFreeCommands() => new(
        ctx => ctx.With("taxFree.available", (_ui.Location ?? Session.CurrentLocation) is not null),
        id => id == "taxFree" ? $"🧾 {PosTaxFreeTexts.ForLocale(Session.Locale).Command}" : null,
        id =>
        {
            if (id != "taxFree") return false;
            CloseTicketSheet();
            // Opening is not awaited; the hall-admin right is passed so the model can adjust what
            // it offers.
            TaxFree.OpenAsync(Session.CanHallAdmin);
            return true;
        },
        id => id == "taxFree"
            ? PosTaxFreeTexts.ForLocale(Session.Locale).CommandHint : null);

    /// <summary>Режим обучения: контекст training.on и подпись переключателя по текущему состоянию.</summary>
    private Garvora.Pos.Service.Training.PosTrainingTexts TrainingTexts => Garvora.Pos.Service.Training.PosTrainingTexts.ForLocale(Session.Locale);
    /// <summary>
    /// A static shared mode object, the same for every screen instance.
    /// </summary>
    private static PosTrainingMode Training => PosTrainingMode.Current;

    /// <summary>
    /// The context builder calls BindTraining, so the account folder and location binding is
    /// refreshed each time the palette builds its context.
    /// </summary>
    private PosCommandHandler TrainingCommands() => new(
        ctx => { BindTraining(); return ctx.With("training.on", true); },
        id => id == "trainingToggle"
            ? $"🎓 {(Training.Active ? TrainingTexts.CommandOn : TrainingTexts.Command)}" : null,
        id =>
        {
            if (id != "trainingToggle") return false;
            CloseTicketSheet();
            ToggleTrainingAsync();
            return true;
        },
        id => id == "trainingToggle" && !Training.Active ? TrainingTexts.CommandHint : null);

    /// <summary>Подписка на смену режима — один раз, снимается при отсоединении экрана; привязка
    /// режима к папке аккаунта и точке — при каждом вызове.</summary>
    private void BindTraining()
    {
        // _trainingChanged makes the subscription happen once; the handler posts QueueRender to
        // the UI thread and is removed when the screen leaves the visual tree.
        if (_trainingChanged is null)
        {
            var mode = Training;
            var changed = new Action(() => Dispatcher.UIThread.Post(QueueRender));
            _trainingChanged = changed;
            mode.Changed += changed;
            DetachedFromVisualTree += (_, _) => mode.Changed -= changed;
        }
        // Binding happens on every call; the location id can be null when neither location is
        // known.
        Training.Bind(Session.AccountDataDir(), (_ui.Location ?? Session.CurrentLocation)?.Id);
    }

    /// <summary>Кто подтверждает переключение: руководитель или оператор с правом одобрения — сам,
    /// иначе запрашивается одобрение.</summary>
    private async Task<(bool, PosTrainingBy, Garvora.Orders.Pay.ReceiptApproval)> TrainingApproveAsync(string detail)
    {
        // The operator's role wins when it is non-empty, otherwise the signed-in user's role is
        // used.
        var op = Session.Operator.Value;
        var me = Session.Me.Value;
        string role = op.Operator?.Role is { Length: > 0 } ? op.Operator.Role : me?.Role;
        // Managers and operators with CanApprove approve the switch themselves without a request.
        if (DaySummaryCalc.IsManagerRole(role) || op.Permissions?.CanApprove is true)
        {
            string bySub = op.Operator?.Sub is { Length: > 0 } ? op.Operator.Sub : me?.Sub;
            string byName = op.Operator?.Name is { Length: > 0 } ? op.Operator.Name : me?.Name;
            // The approver is null when both Sub and name are empty; an empty name alone becomes
            // null.
            return (true, string.IsNullOrEmpty(bySub) && string.IsNullOrEmpty(byName)
                ? null : new PosTrainingBy(bySub, string.IsNullOrEmpty(byName) ? null : byName), null);
        }
        // Otherwise an approval request is raised; a null result means it was refused or dropped,
        // so the toggle stops.
        var approval = await _shell.Models.Operator.RequestApprovalAsync(ApprovalKind.Restriction, detail);
        return approval is null ? (false, null, null)
            : (true, new PosTrainingBy(approval.BySub, approval.ByName), approval);
    }

    private async Task<bool> TrainingConfirmAsync(
        string title, string body, string ok, string testId, string okId, string cancelId)
    {
        // The dialog's primary button confirms and the secondary cancels; the test ids let UI
        // tests find each button.
        var dlg = new GarvoraDialog{Title = title};
        dlg.Content = new TextBlock{Text = body, TextWrapping = TextWrapping.Wrap, MaxWidth = 460};
        dlg.PrimaryText = ok;
        dlg.SecondaryText = PosAppStrings.PosCancel;
        dlg.PrimaryTestId = Ux.Id(okId);
        dlg.SecondaryTestId = Ux.Id(cancelId);
        return await GarvoraDialogs.ShowAsync(this, dlg.TestId(testId));
    }

    private async Task ToggleTrainingAsync()
    {
        var endLocation = _ui.Location ?? Session.CurrentLocation;
        // Stops when there is no location or a toggle is already running; _trainingBusy prevents
        // overlapping toggles across the awaits below.
        if (endLocation is null || _trainingBusy) return;
        BindTraining();
        var t = TrainingTexts;
        _trainingBusy = true;
        try
        {
            // A missing checkout counts as not paying.
            bool busy = _shell.Checkout?.IsPaying ?? false;
            var cur = Training.State;
            // A null state means training is off, so this branch turns it on.
            if (cur is null)
            {
                // Enabling is blocked while paying, while a target order is set, or while the
                // ticket has lines.
                var blocker = PosTrainingRules.Blocker(busy, _ui.TargetOrder is not null, _ui.Lines.Count > 0);
                if (blocker != PosTrainingBlocker.None) { Session.ShowFlash(PosTrainingRules.BlockerText(t, blocker)); return; }
                if (!await TrainingConfirmAsync(t.EnableTitle, t.EnableBody, t.EnableOk, "pos-training-enable", "pos-training-enable-ok", "pos-training-enable-cancel")) return;
                var (go, by, approval) = await TrainingApproveAsync("training:on");
                if (!go) return;
                // Enable gets a callback that records a training_mode "on" risk entry. The
                // requested approval is used if present, otherwise the self-approver's Sub, which
                // gives null when there is none. A flash is shown only if Enable returns true.
                if (Training.Enable(by, () => Ctl.RecordRisk("training_mode", endLocation.Id, 0, "on", null, null, null, TakingApprovals.ToTaking(approval) ?? TrainingApprovalOf(by), 0, null, null)))
                    Session.ShowFlash(t.Enabled);
            }
            else
            {
                // Turning training off is blocked only by an ongoing payment.
                if (busy) { Session.ShowFlash(t.BusyPayment); return; }
                var sum = PosTrainingRules.Summary(cur);
                // The confirmation body lists the training-session sales, formatted in the screen
                // currency.
                string body = PosTrainingRules.FillSales(t.DisableBody, sum, v => Ux.Price(v, _ui.Currency));
                if (!await TrainingConfirmAsync(t.DisableTitle, body, t.DisableOk, "pos-training-disable", "pos-training-disable-ok", "pos-training-disable-cancel")) return;
                var (go, byOff, approvalOff) = await TrainingApproveAsync("training:off");
                if (!go) return;
                // Disable passes its state to OffDetail, so the risk entry describes what happened
                // during the session.
                Training.Disable(s => Ctl.RecordRisk("training_mode", endLocation.Id, 0,
                    PosTrainingRules.OffDetail(s), null, null, null, TakingApprovals.ToTaking(approvalOff) ?? TrainingApprovalOf(byOff), 0, null, null));
                // A fresh order is started at the same location once training is off.
                Ctl.StartNewOrder(location: endLocation.Id);
                Session.ShowFlash(t.Disabled);
            }
        }
        finally
        {
            // Runs on every exit, including the early returns, so the flag is cleared and the
            // label redraws.
            _trainingBusy = false;
            QueueRender();
        }
    }

    /// <summary>Подпись подтвердившего как одобрение для записи в журнал; null без идентификатора.</summary>
    private static Garvora.Orders.Taking.ReceiptApproval TrainingApprovalOf(PosTrainingBy by)
        => by?.Sub is { Length: > 0 } sub
            ? new Garvora.Orders.Taking.ReceiptApproval { BySub = sub, ByName = by.Name, Kind = "restriction", Detail = "training" }
            : null;
}
