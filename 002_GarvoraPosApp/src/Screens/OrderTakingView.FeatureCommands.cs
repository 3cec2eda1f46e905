/*
 * Adds the order-taking screen's extra commands: ad-screen item exclusion and the site link,
 * advance, installment payment, day summary, dock and feature commands. Each group is a
 * PosCommandHandler built from four delegates: facts that add flags to a command context, a label
 * per command id, a run that returns true only for ids it owns, and an optional hint. Most runs
 * close the ticket sheet first and then start their dialog without awaiting it. Shared state is
 * the _advanceBusy guard, the _bnpl cache and CommandContextCache, which FeatureFacts writes and
 * the feature hint reads.
 */
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Auth.Net;
using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.Orders.Taking;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using static Garvora.Pos.App.Ui.Ux;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.DaySummary;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Advance;
using Garvora.Pos.OrderLifecycle;
using Garvora.Pos.Service.AdScreen;
using Garvora.Pos.Service.FeatureCommands;
using Garvora.Pos.Taking;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    /// <summary>
    /// Builds a three-way segmented choice (manual, hour, day); the option equal to value is shown
    /// as selected, and tapping an option passes its AdDuration to pick.
    /// </summary>
    private static UserControl DurationPicker(AdScreenTexts t, AdDuration value, Action<AdDuration> pick, string testId)
        => Ux.Segmented(Ux.Id(testId), t.Duration, new (string, bool, Action)[]
        {
            (t.DurManual, value == AdDuration.Manual, () => pick(AdDuration.Manual)),
            (t.DurHour, value == AdDuration.Hour, () => pick(AdDuration.Hour)),
            (t.DurDay, value == AdDuration.Day, () => pick(AdDuration.Day)),
        });

    /// <summary>
    /// Returns the exclude operation built by AdScreenLogic, or null when the dialog is cancelled;
    /// the dialog reopens until an item is picked or the user cancels.
    /// </summary>
    private async Task<JsonObject?> AskAdExcludeAsync(AdScreenTexts t, AdScreenState state)
    {
        // A null itemId means nothing is picked yet; a null monitorId means all monitors.
        string? itemId = null, monitorId = null;
        // Defaults are a one-day exclusion with the sold-out reason.
        var duration = AdDuration.Day;
        var reason = "sold_out";
        var input = Ux.Input(Ux.Id("pos-ad-screen-exclude-search"), t.Search);
        var results = Ux.Column();
        // The wrappers let refresh swap the scope, duration, reason and error content while the
        // form layout stays the same.
        ContentControl where = new() { IsTabStop = false, Focusable = false }, dur = new() { IsTabStop = false, Focusable = false };
        ContentControl why = new() { IsTabStop = false, Focusable = false }, error = new() { IsTabStop = false, Focusable = false };
        // Editing the search clears the current pick, so a stale selection cannot survive a new
        // query.
        input.TextChanged += (_, _) => { itemId = null; refresh(); };
        // Rebuilds the result cards and the duration and reason pickers from the captured locals;
        // it runs on every text change and every card tap.
        void refresh()
        {
            var q = input.Text?.Trim() ?? "";
            // Merges active and already-excluded items; DistinctBy keeps the first occurrence, so
            // an item in both lists appears once, taken from state.Items, then all are sorted by
            // title ignoring case.
            var all = state.Items.Concat(state.Excluded.Select(e => e.Item)).DistinctBy(i => i.Id)
                .OrderBy(i => i.Title, StringComparer.CurrentCultureIgnoreCase);
            // An empty query matches everything, and at most 30 matches are shown.
            var hits = all.Where(i => q.Length == 0 || i.Matches(q)).Take(30).ToArray();
            results.Children.Clear();
            foreach (var i in hits)
            {
                var thumb = new ContentControl { Width = 64, Height = 48, Content = new StoriesMediaPreview(i.Media), IsHitTestVisible = false };
                var row = Ux.Row(); row.Spacing = 10;
                row.Children.Add(thumb);
                row.Children.Add(Ux.Caption(i.Title));
                // The card is highlighted only when its item is the current pick.
                var card = Ux.ListCard(i.Id == itemId);
                card.Child = new StackPanel { Spacing = 8, Children = { row, Ux.Caption($"{i.TypeLabel} · {i.Price}") } };
                // Tapping a card picks its item and redraws, which moves the highlight.
                Ux.Id(card, $"pos-ad-screen-exclude-pick-{i.Id}").Tapped += (_, _) => { itemId = i.Id; refresh(); };
                results.Children.Add(card);
            }
            var durationPick = DurationPicker(t, duration, d => duration = d, "pos-ad-screen-exclude-duration");
            dur.Content = durationPick;
            why.Content = Ux.Segmented(Ux.Id("pos-ad-screen-exclude-reason"), t.Reason, new (string, bool, Action)[]
            {
                (t.ReasonSoldOut, reason == "sold_out", () => reason = "sold_out"),
                (t.ReasonBrokenMedia, reason == "broken_media", () => reason = "broken_media"),
                (t.ReasonOther, reason == "other", () => reason = "other"),
            });
            // With fewer than two monitors, no scope picker is built and the exclusion is not tied
            // to a monitor.
            if (state.Monitors.Count < 2)
                return;
            where.Content = new ScopeControl(t, state.Monitors.Select(m => m.Name), monitorId is null ? -1 : state.Monitors.ToList().FindIndex(m => m.Id == monitorId), (_, i) => monitorId = i < 0 ? null : state.Monitors[i].Id);
        }
        // Builds the initial list before the form is assembled.
        refresh();
        var hint = Ux.Caption(t.ExcludeHint);
        hint.TextWrapping = TextWrapping.Wrap;
        var form = Ux.Column(8, hint, input, results);
        // Matches the check in refresh, so the scope row exists only when the scope picker was
        // filled.
        if (state.Monitors.Count > 1)
            form.Children.Add(Ux.Labeled(t.Scope, where));
        form.Children.Add(Ux.Labeled(t.Duration, dur));
        form.Children.Add(Ux.Labeled(t.Reason, why));
        form.Children.Add(error);
        // Фокус — из потока ввода окна, а не прямо из обработчика клика.
        Dispatcher.UIThread.Post(() => input.Focus(), DispatcherPriority.Input);
        // The same scrolled form is reused in every dialog pass, so a reopened dialog keeps the
        // query, pick and choices.
        var scrolled = Scrolled(form, 520);
        for (; ; )
        {
            var dialog = new GarvoraDialog { Title = t.RemoveItem, Content = scrolled, PrimaryText = t.RemoveItem, SecondaryText = t.Cancel, PrimaryTestId = Ux.Id("pos-ad-screen-exclude-confirm"), SecondaryTestId = Ux.Id("pos-ad-screen-exclude-cancel") }.TestId("pos-ad-screen-exclude-dialog");
            var confirmed = await GarvoraDialogs.ShowAsync(this, dialog);
            // Detaches the form from the closed dialog so the next pass can host it again, since
            // an Avalonia control can have only one parent.
            dialog.Content = null;
            if (!confirmed)
                return null;
            // The end time is computed from the chosen duration and the moment of confirmation,
            // not from when the dialog opened.
            if (itemId is not null)
                return AdScreenLogic.ExcludeOp(itemId, monitorId, AdScreenLogic.UntilFor(duration, DateTimeOffset.Now), reason);
            // Confirming with no pick shows a warning banner in the form, and the loop opens the
            // dialog again.
            error.Content = Ux.Banner(t.SearchEmpty, BannerTone.Warning, Ux.Id("pos-ad-screen-exclude-error"));
        }
    }

    /// <summary>Открывает в браузере быстрый раздел рекламного монитора точки; не открылся — показывает адрес.</summary>
    private async Task OpenAdQuickOnSiteAsync(string locationId, AdScreenTexts t)
    {
        // Cancellation or a core error while reading the owner ends the command silently.
        string owner;
        try { owner = await Session.Auth.Sessions.CurrentOwnerIdAsync(Session.Life); }
        catch (Exception e) when (e is OperationCanceledException or GarvoraCoreException) { return; }
        var alias = LocationAlias.Of(owner, locationId);
        // A trailing slash is trimmed from the base before the locale path is added, and the
        // location query is added only when the alias is not empty.
        var url = Session.Auth.Sessions.Brand.AdminWebBase.TrimEnd('/')
            + $"/{Session.Locale}/ad-monitor/quick" + (alias.Length > 0 ? $"?location={alias}" : "");
        // When the browser does not open, the URL is shown in an alert so it can still be reached.
        if (!OpenInBrowser(url))
            await GarvoraDialogs.AlertAsync(this, t.Command, url, "pos-ad-screen-open-site-failed");
    }

    // ================= Аванс =================

    private PosAdvanceTexts Adv => PosAdvanceTexts.ForLocale(Session.Locale);

    /// <summary>Команда приёма аванса; видимость — по стране точки (<c>advance.on</c>).</summary>
    private PosCommandHandler AdvanceCommands() => new(AdvanceFacts, AdvanceLabel, AdvanceRun, null);

    /// <summary>
    /// Sets advance.on from the country of the screen's location; with no location, a null country
    /// is passed to PosAdvances.Visible.
    /// </summary>
    private PosCommandContext AdvanceFacts(PosCommandContext c)
        => c.With("advance.on", PosAdvances.Visible(_ui.Location?.Country));

    private string? AdvanceLabel(string id) => id == "advance" ? $"💰 {Adv.Command}" : null;

    /// <summary>
    /// Returns false for any id other than "advance"; otherwise it closes the ticket sheet and
    /// starts the advance flow without awaiting it.
    /// </summary>
    private bool AdvanceRun(string id)
    {
        if (id != "advance")
            return false;
        CloseTicketSheet();
        _ = OpenAdvanceAsync();
        return true;
    }

    /// <summary>Объясняет, почему аванс сейчас принять нельзя.</summary>
    private Task ExplainAdvanceAsync(AdvanceBlock block)
    {
        var a = Adv;
        var text = Ux.Caption(a.Why(block));
        text.TextWrapping = TextWrapping.Wrap;
        // The same explanation text serves as both the visible caption and the group label.
        var body = Ux.Group("pos-advance-why", text, a.Why(block));
        var dialog = new GarvoraDialog { Title = a.Title, Content = body, PrimaryText = a.Close, PrimaryTestId = Ux.Id("pos-advance-why-close") }
            .TestId("pos-advance-blocked");
        return GarvoraDialogs.ShowAsync(this, dialog);
    }

    /// <summary>Приём аванса; повторный вызов, пока идёт предыдущий, игнорируется.</summary>
    private async Task OpenAdvanceAsync()
    {
        // A second call made while the first flow is still running returns at once.
        if (_advanceBusy)
            return;
        _advanceBusy = true;
        try
        {
            await RunAdvanceAsync();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Any failure other than cancellation is logged and reported with a flash message;
            // cancellation propagates to the caller.
            Session.Log.Error("advance", "приём аванса", e);
            Session.ShowFlash(Adv.Error);
        }
        finally
        {
            // Clears the guard in every case, including cancellation, so the command can run
            // again.
            _advanceBusy = false;
        }
    }

    // ================= Рассрочка =================

    private BnplPayTexts Bnpl => BnplPayTexts.ForLocale(Session.Locale);

    /// <summary>
    /// Facts report whether any installment methods exist and whether money is due; when there are
    /// no methods, the hint returns the no-providers text.
    /// </summary>
    private PosCommandHandler BnplCommands() => new(
        c => c.With("bnpl.methods", BnplMethods().Count > 0).With("money.due", QrPayFlow.MoneyDue(_ui)),
        id => id == "bnplPay" ? $"📆 {Bnpl.Command}" : null,
        id =>
        {
            if (id != "bnplPay")
                return false;
            CloseTicketSheet();
            _ = QrPayAsync(BnplMethods());
            return true;
        },
        id => id == "bnplPay" && BnplMethods().Count == 0 ? Bnpl.NoProviders : null);

    /// <summary>
    /// Способы рассрочки текущей точки из кэша; устаревший кэш обновляется в фоне, если есть сеть
    /// и загрузка ещё не идёт.
    /// </summary>
    private IReadOnlyList<string> BnplMethods()
    {
        // The screen's own location takes priority over the session location; with neither, there
        // are no methods.
        var loc = _ui.Location ?? Session.CurrentLocation;
        if (loc is null)
            return [];
        // The cache counts only when it belongs to this location, so a cache for another location
        // yields an empty list.
        var same = _bnpl is { } c && c.LocationId == loc.Id;
        // Inflight is set while a load for this location is running.
        var fresh = same && _bnpl!.Value.Inflight;
        var usable = same && DateTime.UtcNow - _bnpl!.Value.LoadedAt <= QrProvidersTtl;
        // A background load starts only if none is running, the cache is older than
        // QrProvidersTtl, and the network is online.
        if (!fresh && !usable && Session.Network.IsOnline())
            _ = LoadBnplAsync(loc);
        // Returns the cached list even when it is stale, so the caller gets an answer without
        // waiting for the refresh.
        return same ? _bnpl!.Value.Methods : [];
    }

    private async Task LoadBnplAsync(LocationInfo loc)
    {
        // Keeps the previous list for the same location so it stays visible while loading and
        // survives a failed load.
        var prev = _bnpl is { } b && b.LocationId == loc.Id ? b.Methods : [];
        // Marks the load as in flight before the first await, so BnplMethods calls made meanwhile
        // do not start a second load.
        _bnpl = (loc.Id, prev, DateTime.UtcNow, true);
        var methods = prev;
        try
        {
            var statuses = await Session.Controller.PaymentStatusesAsync(loc.Id, Session.Life);
            // Narrows the QR-capable providers to installment providers, then to method names, all
            // from the same status list.
            methods = BnplPay.MethodNames(BnplPay.Providers(QrPayFlow.Providers(loc.OnlinePaymentEnabled, statuses), statuses), statuses);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // On failure, methods still holds the previous list, which is stored again below.
            Session.Log.Warn("bnpl", "способы рассрочки точки", e);
        }

        var before = prev.Count > 0;
        // The load time is stamped even after a failure, so the next attempt waits for the TTL to
        // pass.
        _bnpl = (loc.Id, methods, DateTime.UtcNow, false);
        // Redraws only when the list changes between empty and non-empty, for example from 0
        // methods to 2, because only that changes command visibility.
        if (before != methods.Count > 0)
            QueueRender();
    }

    // ================= Итоги смены =================

    /// <summary>Текст окна итогов текущей точки — языковой пакет.</summary>
    private DaySummaryTexts DayTexts => DaySummaryTexts.ForLocale(Session.Locale);

    /// <summary>Команда «Итоги смены»: открывает окно итогов текущей точки.</summary>
    private PosCommandHandler DaySummaryCommandsHandler()
        => new(
            c => c.With("daySummary.window", true),
            id => id == "daySummary" ? $"📈 {DayTexts.Command}" : null,
            id => id == "daySummary" && RunDaySummary(),
            _ => null);

    /// <summary>
    /// Always returns true; the handler calls it only after its id check succeeds, through
    /// &amp;&amp; short-circuiting.
    /// </summary>
    private bool RunDaySummary()
    {
        CloseTicketSheet();
        _ = OpenDaySummaryAsync();
        return true;
    }

    private async Task OpenDaySummaryAsync()
    {
        // Without any location, the window is not opened.
        var location = _ui.Location ?? Session.CurrentLocation;
        if (location is null)
            return;
        var loc = location.Id;
        var t = DayTexts;
        // Профиль точки (BlindShiftClose) прогреваем до расчёта доступа; ошибка окно не останавливает.
        try { await Session.TakingSettings.WarmAsync(loc, Session.Life); }
        catch (Exception e) when (e is not OperationCanceledException) { Session.Log.Warn("day-summary", "профиль точки", e); }
        var op = Session.Operator.Value;
        var me = Session.Me.Value;
        // Роль оператора; пустая — роль из профиля.
        var role = op.Operator?.Role is { Length: > 0 } opRole ? opRole : me?.Role;
        // Access combines the manager role check, the approve permission and the location's blind
        // shift close setting, which the warm-up above loaded.
        var access = DaySummaryCalc.Access(DaySummaryCalc.IsManagerRole(role), op.Permissions?.CanApprove ?? false, Session.TakingSettings.BlindShiftCloseOf(loc));
        // Uses the location's timezone rule, and falls back to a schedule timezone derived from
        // the country.
        var tz = location.PointRules?.Timezone
            ?? PointSchedule.ScheduleTimezone(null, null, location.Country);
        // The first Sub is the operator's, falling back to the profile's; the second is always the
        // profile's.
        var args = new DaySummaryViewArgs(loc, tz, location.Currency, op.Operator?.Sub ?? me?.Sub, me?.Sub, access);
        // Gives the view an online receipt loader, a cached copy, an online check, and a
        // classifier that treats network errors or being offline as offline, plus pending receipts
        // from the sync journal.
        var source = new DaySummarySource(
            (l, ct) => Session.Controller.LoadReceiptsAsync(l, ct),
            // Копия реестра чеков из кэша точки.
            (l, _) => Task.FromResult(ReadCachedReceipts(l)),
            () => Session.Network.IsOnline(),
            e => AuthHttp.IsNetwork(e) || !Session.Network.IsOnline(),
            null,
            async (l, _) =>
            {
                // Отложенные чеки точки из журнала синхронизации; журнала нет — пусто.
                var journal = Session.Sync.Journal;
                return journal is null ? [] : DaySummaryPending.FromJournal(await journal.SnapshotAsync(), l);
            });
        // Печать итогов: день — сводка дня, смена — отчёт официанта, если он есть у вертикали точки;
        // v — снимок открытого вида.
        var printSummary = new PosDaySummaryPrint(
            scope => scope == DaySummaryScope.Day
                ? PosPaperDocs.Label("money.day-summary")
                : PosPaperDocs.ForVertical("money.waiter-report", location.BusinessType) ? PosPaperDocs.Label("money.waiter-report") : null,
            v => PosPaperDocs.DaySummaryAsync(Session, location, v, tz));
        // The view loads its own data through the source and resolves staff names on demand.
        var view = new DaySummaryView(t, args, source, Session.Log, StaffNamesAsync, printSummary);
        await GarvoraDialogs.ShowAsync(this, new GarvoraDialog
        {
            Title = "📈 " + t.Title,
            Content = view,
            PrimaryText = t.Close,
            ShowSecondary = false,
            PrimaryTestId = Ux.Id("pos-day-summary-close"),
        }.TestId("pos-day-summary"));
    }

    /// <summary>Имена сотрудников по их Sub из списка персонала.</summary>
    private async Task<IReadOnlyDictionary<string, string>> StaffNamesAsync(CancellationToken ct)
    {
        // Ordinal keys with TryAdd keep the first name seen for a duplicate Sub; entries with an
        // empty Sub or name are skipped.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var e in await Session.Staff.EmployeesAsync(ct))
            if (e.Sub is { Length: > 0 } sub && e.Name is { Length: > 0 } name)
                map.TryAdd(sub, name);
        return map;
    }

    /// <summary>Копия реестра чеков точки из кэша; null — копии нет.</summary>
    private IReadOnlyList<Receipt>? ReadCachedReceipts(string locationId)
    {
        var dir = Session.PersonDataDir();
        if (dir is null)
            return null;
        // For location "L1", the copy is read from receipts-db/L1.db under the person data
        // directory.
        var path = Path.Combine(dir, "receipts-db", locationId + ".db");
        if (!System.IO.File.Exists(path))
            return null;
        try
        {
            // The database is disposed when parsing ends, including when parsing throws.
            using var db = SqliteReceiptsDb.Open(path);
            return ReceiptsClient.ParseReceipts(db, locationId);
        }
        catch (Exception e) when (e is Microsoft.Data.Sqlite.SqliteException or IOException or UnauthorizedAccessException)
        {
            // Only SQLite, IO and access errors count as no copy; any other exception propagates.
            Session.Log.Warn("day-summary", "копия реестра чеков", e);
            return null;
        }
    }

    // ================= Док =================

    /// <summary>Команды дока: контекст не меняется, подписи и запуск — через DockCommandLabel и RunDockCommand.</summary>
    private PosCommandHandler DockCommands()
        => new(c => c, DockCommandLabel, RunDockCommand, null);

    // ================= Функции дока (фичи) =================

    private PosFeatureCommandsTexts FeatTexts => PosFeatureCommandsTexts.ForLocale(Session.Locale);

    /// <summary>
    /// The line-discount label is told whether the selected line already has a discount; the hint
    /// reads the last cached context, or an empty one if facts have not run yet.
    /// </summary>
    private PosCommandHandler FeatureCommands()
        => new(
            FeatureFacts,
            id => PosFeatureCommands.Label(id, FeatTexts,
                id == "lineDiscount" && FeatureLine() is { LineDiscount: not null }),
            RunFeature,
            id => PosFeatureCommands.Hint(id, CommandContextCache ?? new(), FeatTexts));

    /// <summary>Контекст последнего сбора фактов — подсказка читает его без пересборки.</summary>
    private PosCommandContext? CommandContextCache { get; set; }

    /// <summary>Выбранная строка чека.</summary>
    private TicketLine? FeatureLine() => SelectedLine();

    private PosCommandContext FeatureFacts(PosCommandContext c)
    {
        var line = FeatureLine();
        // Without a selected line, both line-discount flags are false.
        var actions = line is null ? [] : PosLineMore.Items(LineMoreFacts(line));
        var loc = _ui.Location ?? Session.CurrentLocation;
        // Compares the trimmed country to "RU" ignoring case.
        var ru = string.Equals(loc?.Country?.Trim(), "RU", StringComparison.OrdinalIgnoreCase);
        // The debt count is 1 only for a Russian location with a latest fiscal sale from this
        // location, or any location when none is known; otherwise it is 0.
        var debts = ru ? Session.FiscalSales.Latest is { } d && (loc is null || d.LocationId == loc.Id) ? 1 : 0 : 0;
        var ctx = c.With("feature.on", true)
            .With("feature.discounts", PosTicketWeb.Flag(_ui.View, "showDiscounts"))
            .With("feature.lineDiscount.add", actions.Contains(PosLineMoreItem.LineDiscountSet))
            .With("feature.lineDiscount.remove", actions.Contains(PosLineMoreItem.LineDiscountRemove))
            .With("feature.coupon", _ui.Coupon is not null)
            .With("feature.ru", ru)
            .With("feature.guestLangs", GuestLangOptionsNow.Count > 0)
            .WithCount("feature.fiscalDebts", debts);
        // Stored so the hint can use these facts without rebuilding them.
        CommandContextCache = ctx;
        return ctx;
    }

    /// <summary>
    /// Handles each feature id and returns true, or false for ids it does not own.
    /// </summary>
    private bool RunFeature(string id)
    {
        switch (id)
        {
            case "giftCardBalance":
                CloseTicketSheet();
                _ = OpenGiftCardBalanceAsync();
                return true;
            case "lineDiscount":
                CloseTicketSheet();
                // Without a selected line, a flash asks for one; if a removal is available, the
                // discount is cleared by passing nulls; otherwise the discount dialog opens.
                if (FeatureLine() is not { } fline)
                    Session.ShowFlash(FeatTexts.PickLine);
                else if (PosLineMore.Items(LineMoreFacts(fline)).Contains(PosLineMoreItem.LineDiscountRemove))
                    _ = LineDiscountSetAsync(fline.LineId, null, null);
                else
                    _ = OpenLineDiscountAsync(fline.LineId);
                return true;
            case "promoCode":
                CloseTicketSheet();
                _ = OpenPromoCodeAsync();
                return true;
            case "tipsDeclare":
                CloseTicketSheet();
                _shell.OpenTipDeclare();
                return true;
            case "fiscalOps":
                CloseTicketSheet();
                _shell.OpenFiscalOps();
                return true;
            case "fiscalDebts":
                CloseTicketSheet();
                // With no latest fiscal sale, only a flash is shown; otherwise the fiscal error
                // view opens.
                if (Session.FiscalSales.Latest is null)
                    Session.ShowFlash(FeatTexts.FiscalDebtsNone);
                else
                    FiscalErrorView.Show(_shell, null, "", null);
                return true;
            case "precheckLang":
                // Unlike the other commands, this one does not close the ticket sheet first.
                OpenGuestLangSheet(Tw);
                return true;
            default:
                return false;
        }
    }

    /// <summary>Промокод: блок купона в отдельном диалоге.</summary>
    private async Task OpenPromoCodeAsync()
    {
        var t = FeatTexts;
        // The coupon block is placed inside a plain panel and shown in a dialog with only a close
        // button.
        var body = new StackPanel();
        body.Children.Add(CouponBlock());
        var dialog = new GarvoraDialog
        {
            Title = t.PromoCode,
            Content = Ux.Group("pos-promo-code-body", body, t.PromoCode),
            PrimaryText = t.Close,
            ShowSecondary = false,
            PrimaryTestId = Ux.Id("pos-promo-code-close"),
        }.TestId("pos-promo-code-modal");
        await GarvoraDialogs.ShowAsync(this, dialog);
    }
}
