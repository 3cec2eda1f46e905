/*
 * Keeps the screen state of one till's cash shift in a StateCell and drives it through a
 * CashShiftApi that looks up the brand's API base and ID token on each call and writes through the
 * session's shift journal. RefreshAsync settles on a location, loads the current shift with its X
 * report, and falls back to a per-location JSON copy on disk when the cloud fails. Open, movement
 * and close update that copy after each change. Every action goes through RunAsync, which sets
 * Busy and splits failures into cloud refusals (followed by a refresh) and network failures
 * (handed to an optional offline handler). Closing takes two calls: PrepareCloseAsync chooses a
 * cloud or local X and sets CloseOffline, and CloseAsync follows that flag.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Device;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Money;
using Garvora.Print.Bridge;

namespace Garvora.Pos.App.Session;

/// <summary>
/// Смена кассы точки: открытие с разменом (и подсчётом по купюрам), движения наличных с категориями и поставщиками,
/// X-отчёт, подготовка и закрытие с подсчётом (расхождение, пересчёт сверх допуска, причина), история закрытых смен.
/// Смены и движения хранит облако ({ApiBase}/cash-shift), оно же считает X и Z; модель держит состояние экрана.
/// Открытие, движения и закрытие без связи идут через журнал смены: не дошедшие до облака держат смену в Pending,
/// закрытие при них — без системного подсчёта (облако примет подсчёт, когда журнал его дошлёт).
/// </summary>
public sealed class PosShiftModel
{
    private readonly PosSession _session;
    private readonly CashShiftApi _api;

    public PosShiftModel(PosSession session)
    {
        _session = session;
        _api = new CashShiftApi(session.Auth.Http,
            async ct => (await session.Auth.Sessions.BrandAsync(ct)).ApiBase,
            ct => session.Auth.Sessions.CurrentIdTokenAsync(ct), session.Shifts);
    }

    /// <summary>
    /// Starts in Loading so the screen shows progress until the first RefreshAsync settles it.
    /// </summary>
    public StateCell<CashShiftUiState> State { get; } = new(new CashShiftUiState { Loading = true });

    private CancellationToken Life => _session.Life;

    /// <summary>Названия категорий движений на языке кассы.</summary>
    public static IReadOnlyDictionary<string, string> CategoryNames()
    {
        // Any language code starting with "ru", in any case, gets Russian names; every other
        // language gets English. Keys are the category constants, and SlipText prints the raw
        // category for a key not listed here.
        var ru = Garvora.UI.Localization.GarvoraLanguage.Current.StartsWith("ru", StringComparison.OrdinalIgnoreCase);
        return new Dictionary<string, string>
        {
            [CashMovementCategories.Change] = ru ? "Размен" : "Change",
            [CashMovementCategories.Refund] = ru ? "Возврат подотчёта" : "Unspent advance",
            [CashMovementCategories.Supplier] = ru ? "Поставщику" : "Supplier",
            [CashMovementCategories.Advance] = ru ? "Аванс сотруднику" : "Staff advance",
            [CashMovementCategories.Expense] = ru ? "Хозрасходы" : "Expenses",
            [CashMovementCategories.Bank] = ru ? "В банк" : "To bank",
            [CashMovementCategories.Safe] = ru ? "В сейф" : "To safe",
            [CashMovementCategories.Other] = ru ? "Прочее" : "Other",
        };
    }

    /// <summary>Сумма на чипе открытой смены: ожидаемые наличные по последнему X; у слепой смены — размен.</summary>
    public string DrawerChipAmount(CashShiftUiState st, Func<double, string> price) =>
        st.Current is not { } cur ? "" : price(cur.Report is { Blind: false } x ? x.ExpectedCash : cur.OpeningFloat);

    public void ClearError() => State.Update(s => s with { Error = null });

    public void DismissReport() => State.Update(s => s with { Report = null });

    /// <summary>
    /// Replaces whatever report was shown; the report is not marked provisional here.
    /// </summary>
    public void ShowReport(CashReport report, ReportKind kind) => State.Update(s => s with { Report = new ShownReport(report, kind) });

    /// <summary>Точка смены: выбранная на кассе; когда её нет, а точек несколько — выбор. <paramref name="dropped"/> — запись
    /// смены, снятая с журнала неотправленной: смена, которую она открыла, остаётся как до открытия.</summary>
    public async Task RefreshAsync(string? dropped = null)
    {
        var location = _session.CurrentLocation;
        // With no location selected, a single location is used directly. With none or several, the
        // list (which may be empty) is offered as a choice and nothing is loaded.
        if (location is null)
        {
            var all = _session.AllLocations;
            if (all.Count == 1) location = all[0];
            else
            {
                State.Update(s => s with { Loading = false, LocationChoices = all, Current = null });
                return;
            }
        }
        // A report shown for another location is not this drawer's.
        State.Update(s => s with
        {
            LocationChoices = [],
            Report = s.LocationId == location.Id ? s.Report : null,
            LocationId = location.Id,
            LocationName = location.DisplayName,
            LocationCurrency = string.IsNullOrEmpty(location.Currency) ? null : location.Currency,
        });
        try
        {
            var current = await _api.CurrentAsync(location.Id, Life);
            // True when the shift journal still holds writes the cloud has not received yet.
            var pending = await _session.Shifts.PendingAsync();
            // A shift from the cloud always gets a fresh X and the journal's pending flag, so the
            // chip amount and the provisional X logic see current data.
            if (current is not null)
                current = current with { Report = await _api.XReportAsync(current.Id, Life), Pending = pending };
            // A shift opened on the till whose open is still in the journal stays as the till has it.
            else if (pending && State.Value.Current is { Pending: true } local && local.LocationId == location.Id)
                current = local;
            // CopyAtMs is cleared because the data is live; it is set only when the screen shows
            // the on-disk copy.
            State.Update(s => s with { Loading = false, Current = current, CopyAtMs = null });
            // A null shift is saved too, so the copy can later say "no open shift" rather than
            // leave a stale one.
            SaveCopy(location.Id, current);
        }
        catch (Exception e) when (e is not OperationCanceledException || !Life.IsCancellationRequested)
        {
            // Cancellation passes through only when the session's life token is cancelled; a
            // timeout or other cancellation lands here as a failed load.
            _session.Log.Warn("shift", "смена точки", e);
            // Without the cloud the page shows the till's last copy of the shift with its age.
            if (dropped is not null && ReadCopy(location.Id)?.Shift?.Id == dropped) SaveCopy(location.Id, null);
            // The copy is read again after the possible clear. A dropped open then yields a copy
            // whose Shift is null, so the page shows no shift with the copy's age instead of an
            // error.
            var copy = ReadCopy(location.Id);
            // With no copy at all, the error is shown and the previous Current is kept; with a
            // copy, its shift and timestamp replace the screen state.
            State.Update(s => s with
            {
                Loading = false,
                Error = copy is null ? PosAppStrings.PosShiftLoadError : null,
                Current = copy is null ? s.Current : copy.Shift,
                CopyAtMs = copy?.AtMs,
            });
        }
    }

    public async Task SelectLocationAsync(string locationId)
    {
        // The choice is stored in preferences before reloading, and the choice list is emptied
        // right away so the picker closes while loading.
        _session.Prefs.ShiftLocationId = locationId;
        State.Update(s => s with { LocationChoices = [], Loading = true });
        await RefreshAsync();
    }

    /// <summary>Подсчёт по купюрам предлагается, когда для валюты точки есть таблица номиналов.</summary>
    public Task WarmCountOptionAsync()
    {
        var currency = State.Value.LocationCurrency ?? _session.CurrentLocation?.Currency;
        // True only when CashCounting has a denomination table for the currency; a null currency
        // is passed through as it is.
        State.Update(s => s with { CashDenominationCount = CashCounting.DenominationsFor(currency) != null });
        return Task.CompletedTask;
    }

    public Task OpenAsync(double openingFloat, string? note, CashCount? count) => RunAsync("открытие смены", async () =>
    {
        if (State.Value.LocationId is not { } loc) return;
        // The shift is the cashier's who works the till (signed in by PIN), else the account's.
        var who = new ShiftCashier(_session.Acting?.Sub ?? "", _session.Acting?.Name);
        var shift = await _api.OpenAsync(loc, openingFloat, note, count, Life, who);
        // A journaled open stays Pending, so no X is requested; the cashier is set locally so the
        // screen shows who opened it. An open the cloud accepted gets its X at once.
        shift = shift.Pending
            ? shift with { Cashier = who }
            : shift with { Report = await _api.XReportAsync(shift.Id, Life) };
        State.Update(s => s with { Current = shift });
        SaveCopy(loc, shift);
    });

    public Task MovementAsync(CashMovementType type, double amount, string? reason, SupplierPayout payout, bool printSlip) =>
        RunAsync("движение наличных", async () =>
        {
            if (State.Value.Current is not { } cur) return;
            var x = await _api.MoveAsync(cur.Id, type, amount, reason, payout, printSlip, Life);
            // A null X from MoveAsync means the movement stayed in the journal; otherwise the
            // journal is asked whether anything else is still unsent.
            var pending = x is null || await _session.Shifts.PendingAsync();
            // If the shift was cleared meanwhile, it stays null; a missing X keeps the previous
            // report.
            State.Update(s => s with { Current = s.Current is { } c ? c with { Report = x ?? c.Report, Pending = pending } : null });
            SaveCopy(cur.LocationId, State.Value.Current);
            // The slip prints only after state and copy are updated, so a print failure (only
            // logged) never undoes the movement.
            if (printSlip) await PrintAsync(SlipText(cur, type, amount, reason, payout));
        });

    public Task<IReadOnlyList<SupplierCard>> SearchSuppliersAsync(string query) => _api.SuppliersAsync(query, Life);

    /// <summary>X из облака; без связи или при неотправленных записях — последний известный X как предварительный.</summary>
    public Task XReportAsync() => RunAsync("X-отчёт", async () =>
    {
        if (State.Value.Current is not { } cur) return;
        // A pending shift with a known X shows that X marked provisional without calling the
        // cloud. A pending shift with no X still asks the cloud.
        if (cur.Pending && cur.Report is { } last)
        {
            State.Update(s => s with { Report = new ShownReport(last, ReportKind.X, true) });
            return;
        }
        // The fresh X is stored on the shift as well as shown, so DrawerChipAmount uses it. The
        // offline handler shows the last X as provisional, or leaves the state alone when none
        // exists.
        var x = await _api.XReportAsync(cur.Id, Life);
        State.Update(s => s with { Current = s.Current is { } c ? c with { Report = x } : null, Report = new ShownReport(x, ReportKind.X) });
    }, offline: () => State.Update(s => s.Current?.Report is { } last ? s with { Report = new ShownReport(last, ReportKind.X, true) } : s));

    /// <summary>Системный подсчёт перед закрытием; новое закрытие начинается без пересчёта и причин.</summary>
    public Task PrepareCloseAsync()
    {
        // The reset runs outside RunAsync, so it applies even when RunAsync skips the call because
        // another action is Busy.
        State.Update(s => s with { CloseXReport = null, CloseOffline = false, CloseRecount = null, CloseReasons = null });
        return RunAsync("подготовка закрытия", async () =>
        {
            if (State.Value.Current is not { } cur) return;
            // Writes still in the journal are not in the cloud's count: the close goes on the last count in hand.
            if (cur.Pending || await _session.Shifts.PendingAsync())
            {
                // Journaled writes make the cloud's count incomplete, so the close goes local with
                // the last X in hand.
                CloseLocally();
                return;
            }
            var x = await _api.XReportAsync(cur.Id, Life);
            // CloseOffline stays false here, so CloseAsync takes the cloud path.
            State.Update(s => s with { CloseXReport = x, CloseXProvisional = false });
        }, offline: CloseLocally);
    }

    /// <summary>Закрытие без облака: подсчёт сверяется с последним известным X (предварительно), закрытие уйдёт журналом.</summary>
    private void CloseLocally() =>
        State.Update(s => s with { CloseOffline = true, CloseXReport = s.Current?.Report, CloseXProvisional = s.Current?.Report is not null });

    public Task CloseAsync(double counted, string? note, CashCount? count, string? reason) => RunAsync("закрытие смены", async () =>
    {
        if (State.Value.Current is not { } cur) return;
        // CloseOffline comes only from PrepareCloseAsync (through CloseLocally), so
        // PrepareCloseAsync must run first for an offline close to be chosen.
        if (State.Value.CloseOffline)
        {
            // A null result means the close stayed in the journal; the shift is still cleared
            // locally and a flash tells the cashier. A Z is shown only when one came back.
            var z = await _api.CloseOfflineAsync(cur.Id, counted, note, count, reason, Life);
            State.Update(s => s with
            {
                Current = null,
                CloseOffline = false,
                Report = z?.Report is { } report ? new ShownReport(report, ReportKind.Z) : null,
            });
            SaveCopy(cur.LocationId, null);
            if (z is null) _session.ShowFlash(PosAppStrings.AutonomyShiftCloseLocal);
            return;
        }
        // Three outcomes are handled: closed, recount demanded, or reason demanded. Only Closed
        // ends the shift on screen.
        switch (await _api.CloseAsync(cur.Id, counted, note, count, reason, Life))
        {
            case CloseOutcome.Closed closed:
                State.Update(s => s with
                {
                    Current = null,
                    CloseXReport = null,
                    CloseRecount = null,
                    CloseReasons = null,
                    Report = closed.Shift.Report is { } z ? new ShownReport(z, ReportKind.Z) : null,
                });
                SaveCopy(cur.LocationId, null);
                break;
            case CloseOutcome.Recount recount:
                // The shift stays open; the screen asks for another count with the cloud's
                // requirement.
                State.Update(s => s with { CloseRecount = recount.Required });
                break;
            case CloseOutcome.ReasonNeeded needed:
                // The first time the reason list appears without an error. The error shows only
                // when a reason was already sent and the cloud still asks for one.
                State.Update(s => s with { CloseReasons = needed.Reasons, Error = reason is null ? null : PosAppStrings.CashShiftReasonRequired });
                break;
        }
    });

    public Task LoadHistoryAsync(ShiftHistoryFilter? filter = null)
    {
        // A null filter reloads with the last filter used.
        var f = filter ?? State.Value.HistoryFilter;
        // History is set to null while loading, so the list shows progress instead of old rows.
        State.Update(s => s with { History = null, HistoryFilter = f });
        // busy: false lets history load while another action runs, and it does not block other
        // actions.
        return RunAsync("история смен", async () =>
        {
            if (State.Value.LocationId is not { } loc) return;
            var list = await _api.HistoryAsync(loc, f, DateTimeOffset.Now, Life);
            // A result is dropped if a later call changed the filter meanwhile. Cashiers
            // accumulate across loads, deduplicated by Sub keeping the latest entry, with the name
            // falling back to the sub.
            State.Update(s => s.HistoryFilter != f ? s : s with
            {
                History = list,
                HistoryCashiers = [.. s.HistoryCashiers.Concat(list.Select(x => x.Cashier)).GroupBy(c => c.Sub).Select(g => g.Last())
                    .Select(c => c with { Name = c.Name ?? c.Sub })],
            });
        }, busy: false);
    }

    /// <summary>Печатает показанный отчёт на чековом принтере.</summary>
    public Task PrintReportAsync()
    {
        // With no report on screen there is nothing to print.
        if (State.Value.Report is not { } shown) return Task.CompletedTask;
        var r = shown.Report;
        var cur = State.Value.LocationCurrency ?? "";
        var sb = new StringBuilder();
        sb.AppendLine(shown.Kind == ReportKind.Z ? PosAppStrings.PosZReport : PosAppStrings.PosXReport);
        sb.AppendLine(PosAppStrings.PosShiftCashierLabel + ": " + (r.Cashier.Name ?? r.Cashier.Sub));
        sb.AppendLine(PosAppStrings.PosShiftOpenedAt + ": " + Ux.IsoDateTime(r.OpenedAt));
        if (r.ClosedAt != null) sb.AppendLine(PosAppStrings.PosShiftClosedAt + ": " + Ux.IsoDateTime(r.ClosedAt));
        // Each row is "label: amount currency" with two invariant decimals, for example 1234.5
        // becomes "1234.50" followed by the location's currency or nothing.
        void Row(string label, double v) => sb.AppendLine(label + ": " + v.ToString("0.00", CultureInfo.InvariantCulture) + " " + cur);
        Row(PosAppStrings.PosOpeningFloat, r.OpeningFloat);
        // A blind report omits cash sales, gross sales, expected cash and the discrepancy, so the
        // cashier's count is not guided by them.
        if (!r.Blind) Row(PosAppStrings.PosSalesCash, r.Cash.Total);
        Row(PosAppStrings.PosSalesCard, r.Card.Total);
        if (!r.Blind) Row($"{PosAppStrings.PosGrossSales} ({r.OrdersCount})", r.GrossSales);
        if (r.Tips is { Total: > 0 } tips) Row($"{PosAppStrings.CashShiftTips} ({tips.Count})", tips.Total);
        Row(PosAppStrings.PosPayInTotal, r.PayIn);
        Row(PosAppStrings.PosPayOutTotal, r.PayOut);
        Row(PosAppStrings.PosDropsTotal, r.Drops);
        if (!r.Blind) Row(PosAppStrings.PosExpectedCash, r.ExpectedCash);
        if (r.CountedCash is { } c) Row(PosAppStrings.PosCountedCash, c);
        // A negative discrepancy prints as a shortage and a positive one as an overage, always as
        // a magnitude: -12.5 prints as shortage 12.50.
        if (r.Discrepancy is { } d && !r.Blind) Row(d < 0 ? PosAppStrings.PosShortage : PosAppStrings.PosOverage, Math.Abs(d));
        return PrintAsync(sb.ToString());
    }

    private static string SlipText(CashShiftRecord shift, CashMovementType type, double amount, string? reason, SupplierPayout payout)
    {
        var names = CategoryNames();
        var sb = new StringBuilder();
        sb.AppendLine(type switch
        {
            CashMovementType.PayOut => PosAppStrings.PosMovementPayOut,
            CashMovementType.Drop => PosAppStrings.PosMovementDrop,
            _ => PosAppStrings.PosMovementPayIn,
        });
        // An unknown category prints as its raw key.
        sb.AppendLine(names.TryGetValue(payout.Category, out var n) ? n : payout.Category);
        sb.AppendLine(amount.ToString("0.00", CultureInfo.InvariantCulture));
        if (!string.IsNullOrWhiteSpace(payout.Name)) sb.AppendLine(PosAppStrings.CashShiftSupplier + ": " + payout.Name.Trim());
        if (!string.IsNullOrWhiteSpace(payout.Doc)) sb.AppendLine(payout.Doc.Trim());
        if (reason != null) sb.AppendLine(reason);
        sb.AppendLine(PosAppStrings.PosShiftCashierLabel + ": " + (shift.Cashier.Name ?? shift.Cashier.Sub));
        // The slip time is the till's local clock at printing, not the cloud's record time.
        sb.AppendLine(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    /// <summary>
    /// AtMs is the Unix time of the write in UTC milliseconds; the page shows it as the copy's age.
    /// </summary>
    private sealed record ShiftCopy(long AtMs, CashShiftRecord? Shift);

    /// <summary>
    /// Characters other than letters, digits, '-' and '_' become '_', so an id such as "loc/1" maps
    /// to "loc_1.json" inside the shift-copy folder.
    /// </summary>
    private string CopyFile(string locationId) =>
        Path.Combine(_session.DataRoot, "shift-copy", string.Concat(locationId.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_')) + ".json");

    /// <summary>Копия смены точки на кассе: что облако сказало или касса записала (открытие, движение, закрытие) последним и когда.</summary>
    private void SaveCopy(string locationId, CashShiftRecord? shift)
    {
        try
        {
            var file = CopyFile(locationId);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // A failed write is only logged; the next successful SaveCopy replaces the file.
            File.WriteAllText(file, JsonSerializer.Serialize(new ShiftCopy(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), shift)));
        }
        catch (IOException e) { _session.Log.Warn("shift", "копия смены не записана", e); }
    }

    private ShiftCopy? ReadCopy(string locationId)
    {
        // A missing, unreadable or malformed file reads as no copy.
        try { return File.Exists(CopyFile(locationId)) ? JsonSerializer.Deserialize<ShiftCopy>(File.ReadAllText(CopyFile(locationId))) : null; }
        catch (Exception e) when (e is IOException or JsonException) { return null; }
    }

    /// <summary>Печать текста на чековом принтере через мост; без моста — строка в журнал.</summary>
    private async Task PrintAsync(string text)
    {
        // The target printer is named in the body; the bridge receives the whole text as one job.
        var body = new JsonObject { ["printer"] = "printer-receipt", ["text"] = text }.ToJsonString();
        var loc = State.Value.LocationId;
        var reply = await _session.Bridge.LocalOpAsync(loc, "POST", "/print", body, TimeSpan.FromSeconds(10), Life);
        // The bridge is tried on this device first, then over the LAN when the local call gets no
        // answer.
        if (reply is not BridgeHttpReply.Answered)
            reply = await _session.Bridge.LanOpAsync(loc, "POST", "/print", body, TimeSpan.FromSeconds(10), Life);
        // Any result other than a 2xx answer is only logged; the caller is not told.
        if (reply is not BridgeHttpReply.Answered { Status: >= 200 and < 300 })
            _session.Log.Warn("shift", "печать смены: мост не напечатал", null);
    }

    /// <summary>Один запрос за раз: Busy на время, ошибка сети — строка экрана, отказ облака — текст отказа.</summary>
    private async Task RunAsync(string what, Func<Task> call, Action? offline = null, bool busy = true)
    {
        // Only busy actions are refused while another busy action runs; non-busy ones always
        // proceed.
        if (busy && State.Value.Busy) return;
        // Busy = busy || s.Busy keeps Busy set by a running action when a non-busy action starts.
        State.Update(s => s with { Busy = busy || s.Busy, Error = null });
        try
        {
            await call();
        }
        catch (HttpRequestException e) when (e.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.BadRequest or HttpStatusCode.NotFound)
        {
            // Conflict, BadRequest and NotFound mean the cloud refused. The save error stays on
            // screen while RefreshAsync reloads, because a successful refresh does not touch
            // Error.
            _session.Log.Warn("shift", what + ": облако отказало", e);
            State.Update(s => s with { Error = PosAppStrings.PosSaveError });
            await RefreshAsync();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !Life.IsCancellationRequested)
        {
            // Any other HTTP failure, or a timeout while the session is alive, counts as no
            // connection. The offline handler runs first, then the load error is always shown.
            _session.Log.Warn("shift", what + ": облако не ответило", e);
            offline?.Invoke();
            State.Update(s => s with { Error = PosAppStrings.PosShiftLoadError });
        }
        finally
        {
            // Busy is cleared only by the call that set it.
            if (busy) State.Update(s => s with { Busy = false });
        }
    }
}
