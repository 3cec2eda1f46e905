/*
 * Builds the "Today" view of a location's sales from receipts. DaySummarySource loads receipts
 * from the online registry or, failing that, from the till's copy, then appends journal receipts
 * that are still pending. Access and EffectiveScope decide whether the viewer sees the whole
 * location and whether amounts are shown. Compute keeps the receipts that fall on the current
 * calendar day in the location's time zone and turns them into totals, hours, top items and staff
 * rows. PosDaySummaryPrint only forwards to label and print delegates that are passed in.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Pos.Money;
using Garvora.Sync;

namespace Garvora.Pos.DaySummary;

/// <summary>Чьи продажи: свои или всей точки (Day — то же, что Location: день точки).</summary>
public enum DaySummaryScope
{
    Mine,
    Location,
    /// <summary>
    /// Day has the same underlying value as Location, so every comparison with
    /// DaySummaryScope.Location, such as in EffectiveScope, Compute and ShowStaff, treats Day the
    /// same way.
    /// </summary>
    Day = Location,
}

/// <summary>Кому что видно: итоги точки — старшему или с правом одобрять; суммы скрыты у кассира при слепом закрытии.</summary>
public sealed record DaySummaryAccess(bool CanLocation, bool HideMoney);

public sealed record DaySummaryViewArgs(string LocationId, string? TimeZone, string Currency, string? ViewerSub, string? SessionSub, DaySummaryAccess Access);

/// <summary>
/// Compute uses ViewerSub as "me" and falls back to SessionSub when it is null; At picks the
/// calendar day.
/// </summary>
public sealed record DaySummaryInput(IReadOnlyList<Receipt> Receipts, string? TimeZone, DateTimeOffset At, DaySummaryScope Scope, string? ViewerSub, string? SessionSub);

/// <summary>
/// Total is the sum of receipt totals minus tips, rounded to 2 places; for Refunds it is the
/// absolute value.
/// </summary>
public sealed record DaySummaryTotal(int Count, double Total);

/// <summary>
/// Hour is 0–23 in the location's time zone; only sales receipts are counted.
/// </summary>
public sealed record DaySummaryHour(int Hour, int Count, double Total);

public sealed record DaySummaryTopItem(string Name, double Qty, double Total);

/// <summary>Строка сотрудника: итог и из чего он (услуги, товары, касса — чеки без позиций-услуг и товаров).</summary>
public sealed record DaySummaryStaffRow(string Sub, string? Name, double Total, double Services, double Goods, double Till);

/// <summary>
/// Pending counts the day's receipts of any type with Number 0. LastAt is the IssuedAt string of
/// the latest receipt of the day, and is null when there is none.
/// </summary>
public sealed record DaySummaryResult(
    DaySummaryTotal Sales, DaySummaryTotal Refunds, DaySummaryTotal Prepayments, double Net, double Tips, int Pending,
    IReadOnlyList<DaySummaryHour> Hours, int? PeakHour, IReadOnlyList<DaySummaryTopItem> Top,
    IReadOnlyList<DaySummaryStaffRow> Staff, string? LastAt)
{
    /// <summary>
    /// A day with only refunds still counts as having sales; prepayments alone do not.
    /// </summary>
    public bool HasSales => Sales.Count > 0 || Refunds.Count > 0;

    /// <summary>
    /// Example: 3 sales totalling 100 give 33.33; with no sales the value is null, not zero.
    /// </summary>
    public double? AvgCheck => Sales.Count > 0 ? Math.Round(Sales.Total / Sales.Count, 2) : null;

    /// <summary>Есть строки сотрудников с именами из реестра.</summary>
    public bool StaffLines => Staff.Count > 0;

    /// <summary>По сотрудникам — у точки, когда их больше одного.</summary>
    public bool ShowStaff(DaySummaryScope scope) => scope == DaySummaryScope.Location && Staff.Count > 1;
}

/// <summary>
/// «Сегодня»: продажи, возвраты, чаевые, предоплаты, часы, топ позиций и сотрудники по чекам реестра за день точки
/// (в её часовом поясе). Не отчёт смены: чеки, ещё не дошедшие до реестра (без номера), считаются и показываются
/// отдельно.
/// </summary>
public static class DaySummaryCalc
{
    /// <summary>
    /// An exact, case-sensitive match; null gives false.
    /// </summary>
    public static bool IsManagerRole(string? role) => role is "owner" or "manager" or "admin";

    public static DaySummaryAccess Access(bool manager, bool canApprove, bool blindClose)
    {
        var lead = manager || canApprove;
        // A lead always sees amounts: with canApprove and blindClose both true the result is
        // (true, false). Amounts are hidden only for a non-lead during a blind close.
        return new DaySummaryAccess(lead, blindClose && !lead);
    }

    /// <summary>
    /// Mine passes through unchanged; Location (or Day) is lowered to Mine when the viewer may not
    /// see the location.
    /// </summary>
    public static DaySummaryScope EffectiveScope(DaySummaryScope wanted, DaySummaryAccess access) =>
        wanted == DaySummaryScope.Location && !access.CanLocation ? DaySummaryScope.Mine : wanted;

    /// <summary>
    /// Returns null for a blank or unknown id, and Compute then uses the machine's local zone.
    /// </summary>
    public static TimeZoneInfo? Zone(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { return null; }
    }

    /// <summary>
    /// A null or unparseable IssuedAt gives null, and Compute then drops that receipt from the day.
    /// </summary>
    public static DateTimeOffset? ParseAt(string? iso) =>
        DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at) ? at : null;

    /// <summary>
    /// Example: 9 gives "09:00".
    /// </summary>
    public static string HourLabel(int hour) => hour.ToString("00", CultureInfo.InvariantCulture) + ":00";

    /// <summary>Высота столбика часа от самого большого часа: по сумме, а при скрытых суммах — по числу чеков.</summary>
    public static double BarShare(DaySummaryHour h, IReadOnlyList<DaySummaryHour> hours, bool hideMoney)
    {
        // Example: hour totals 200 and 50 give the 50 hour a share of 0.25; with hideMoney the
        // receipt counts are compared instead. No hours, or a maximum of 0, gives 0.
        var max = hours.Count == 0 ? 0 : hideMoney ? hours.Max(x => (double)x.Count) : hours.Max(x => x.Total);
        return max <= 0 ? 0 : (hideMoney ? h.Count : h.Total) / max;
    }

    public static DaySummaryResult Compute(DaySummaryInput input)
    {
        var zone = Zone(input.TimeZone) ?? TimeZoneInfo.Local;
        var today = TimeZoneInfo.ConvertTime(input.At, zone).Date;
        var me = input.ViewerSub ?? input.SessionSub;
        // A receipt stays when its time parses and lands on the same date as At, both converted to
        // the zone. In Mine scope the cashier Sub must equal me, so when both subs are null only
        // receipts with a null cashier Sub pass.
        var day = input.Receipts
            .Select(r => (R: r, At: ParseAt(r.IssuedAt)))
            .Where(x => x.At is { } at && TimeZoneInfo.ConvertTime(at, zone).Date == today)
            .Where(x => input.Scope == DaySummaryScope.Location || x.R.Cashier.Sub == me)
            .ToList();
        // Type must match exactly. Other types count only toward Pending and LastAt.
        var sales = day.Where(x => x.R.Type == "sale").ToList();
        var refunds = day.Where(x => x.R.Type == "refund").ToList();
        var prepay = day.Where(x => x.R.Type == "prepayment").ToList();
        // Tips are taken out of each receipt, and rounding happens once, after the sum.
        double Sum(IEnumerable<(Receipt R, DateTimeOffset? At)> list) => Math.Round(list.Sum(x => x.R.Total - x.R.Tip), 2);
        var salesTotal = Sum(sales);
        // Example: refunds summing to -30 give 30, and Net is then salesTotal minus 30.
        var refundTotal = Math.Abs(Sum(refunds));
        // At is non-null here because the day filter kept only parsed times.
        var hours = sales.GroupBy(x => TimeZoneInfo.ConvertTime(x.At!.Value, zone).Hour)
            .OrderBy(g => g.Key)
            .Select(g => new DaySummaryHour(g.Key, g.Count(), Sum(g)))
            .ToList();
        // The hour with the largest total wins, and a tie goes to the earlier hour.
        int? peak = hours.Count == 0 ? null : hours.OrderByDescending(h => h.Total).ThenBy(h => h.Hour).First().Hour;
        // Items are grouped by exact Name. Total uses LineTotal, which tips do not reduce. Ties
        // are broken by name in current-culture order, and only the first 5 are kept.
        var top = sales.SelectMany(x => x.R.Items)
            .GroupBy(i => i.Name)
            .Select(g => new DaySummaryTopItem(g.Key, g.Sum(i => i.Qty), Math.Round(g.Sum(i => i.LineTotal), 2)))
            .OrderByDescending(t => t.Total).ThenBy(t => t.Name, StringComparer.CurrentCulture)
            .Take(5).ToList();
        // Refunds are added with their stored sign, without Math.Abs, and receipts with a null or
        // empty cashier Sub are left out. Services and Goods are 0, and Till equals Total.
        var staff = sales.Concat(refunds)
            .Where(x => x.R.Cashier.Sub is { Length: > 0 })
            .GroupBy(x => x.R.Cashier.Sub!)
            .Select(g =>
            {
                var total = Sum(g);
                // The name is the last non-empty cashier name in the group's receipt order, so a
                // renamed cashier shows the latest name.
                return new DaySummaryStaffRow(g.Key, g.Select(x => x.R.Cashier.Name).LastOrDefault(n => !string.IsNullOrEmpty(n)), total, 0, 0, total);
            })
            .OrderByDescending(r => r.Total).ToList();
        return new DaySummaryResult(
            new DaySummaryTotal(sales.Count, salesTotal),
            new DaySummaryTotal(refunds.Count, refundTotal),
            new DaySummaryTotal(prepay.Count, Sum(prepay)),
            Math.Round(salesTotal - refundTotal, 2),
            Math.Round(sales.Sum(x => x.R.Tip), 2),
            day.Count(x => x.R.Number == 0),
            hours, peak, top, staff,
            day.OrderBy(x => x.At).LastOrDefault().R?.IssuedAt);
    }
}

/// <summary>Загрузка чеков дня: из реестра или (без сети) из копии; Stale — показана копия; Failed — нет ничего.</summary>
public sealed record DaySummaryLoad(IReadOnlyList<Receipt>? Receipts, bool Failed, bool Stale, DateTimeOffset At);

/// <summary>Откуда «Сегодня» берёт чеки: реестр, копия на кассе, признак сети, сетевая ли ошибка, часы и чеки в очереди
/// отправки.</summary>
public sealed class DaySummarySource
{
    private readonly Func<string, CancellationToken, Task<IReadOnlyList<Receipt>>> _online;
    private readonly Func<string, CancellationToken, Task<IReadOnlyList<Receipt>?>> _cached;
    private readonly Func<bool> _isOnline;
    private readonly Func<Exception, bool> _isNetwork;
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<string, CancellationToken, Task<IReadOnlyList<Receipt>>>? _pending;

    /// <summary>
    /// now defaults to UTC time and pending may be omitted; every other delegate is required.
    /// </summary>
    public DaySummarySource(
        Func<string, CancellationToken, Task<IReadOnlyList<Receipt>>> online,
        Func<string, CancellationToken, Task<IReadOnlyList<Receipt>?>> cached,
        Func<bool> isOnline,
        Func<Exception, bool> isNetwork,
        Func<DateTimeOffset>? now = null,
        Func<string, CancellationToken, Task<IReadOnlyList<Receipt>>>? pending = null)
    {
        _online = online;
        _cached = cached;
        _isOnline = isOnline;
        _isNetwork = isNetwork;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _pending = pending;
    }

    /// <summary>
    /// Tries the registry when online and falls back to the copy. It adds pending receipts on top
    /// of whichever list was obtained and stamps the result with _now.
    /// </summary>
    public async Task<DaySummaryLoad> LoadAsync(string locationId, CancellationToken ct)
    {
        IReadOnlyList<Receipt>? receipts = null;
        var stale = false;
        if (_isOnline())
        {
            // A network error is swallowed so the copy is tried next. Any other error ends with
            // Failed at once, without the copy. Cancellation is not caught.
            try { receipts = await _online(locationId, ct); }
            catch (Exception e) when (e is not OperationCanceledException && _isNetwork(e)) { }
            catch (Exception e) when (e is not OperationCanceledException) { return new DaySummaryLoad(null, true, false, _now()); }
        }
        if (receipts is null)
        {
            receipts = await _cached(locationId, ct);
            // Stale marks every result that came from the copy, including when the device was
            // offline.
            stale = true;
        }
        // Failed is returned only when neither source gave a list.
        if (receipts is null) return new DaySummaryLoad(null, true, false, _now());
        if (_pending is not null)
        {
            // A pending receipt whose Id is already in the list is skipped, so the registry's or
            // copy's version is kept.
            var known = receipts.Select(r => r.Id).ToHashSet();
            receipts = [.. receipts, .. (await _pending(locationId, ct)).Where(r => !known.Contains(r.Id))];
        }
        return new DaySummaryLoad(receipts, false, stale, _now());
    }
}

/// <summary>Чеки точки, записанные в журнал отправки, но ещё не принятые реестром (номера у них нет).</summary>
public static class DaySummaryPending
{
    /// <summary>
    /// Only Pending commands on the receipts route whose body is an object with op "record" and a
    /// receipt object are turned into receipts. Number is set to 0 so that Compute counts them as
    /// Pending.
    /// </summary>
    public static IReadOnlyList<Receipt> FromJournal(IReadOnlyList<CommandRecord> records, string locationId) =>
        records.Where(r => r.Route == ReceiptsJournal.Route && r.State == CommandState.Pending)
            .Select(r => JsonNode.Parse(r.Body) is JsonObject b && (string?)b["op"] == "record" && b["receipt"] is JsonObject rec
                ? ReceiptsClient.ParseReceipt(rec.ToJsonString()) : null)
            .OfType<Receipt>()
            .Where(r => r.LocationId == locationId)
            .Select(r => r with { Number = 0 })
            .ToList();
}

/// <summary>Снимок открытого «Сегодня» для печати.</summary>
public sealed record PosDaySummaryPrintView(DaySummaryResult Result, DaySummaryScope Scope, DateTimeOffset At, bool Stale, bool HideMoney,
    IReadOnlyDictionary<string, string>? Names);

/// <summary>Печать «Сегодня»: подпись кнопки по охвату (null — печати нет) и сама печать снимка.</summary>
public sealed class PosDaySummaryPrint
{
    private readonly Func<DaySummaryScope, string?> _label;
    private readonly Func<PosDaySummaryPrintView, Task> _print;

    public PosDaySummaryPrint(Func<DaySummaryScope, string?> label, Func<PosDaySummaryPrintView, Task> print)
    {
        _label = label;
        _print = print;
    }

    /// <summary>
    /// A null label means printing is not offered for that scope.
    /// </summary>
    public string? Label(DaySummaryScope scope) => _label(scope);

    public Task Print(PosDaySummaryPrintView view) => _print(view);
}
