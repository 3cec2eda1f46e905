/*
 * Sends every shift operation to the cloud as a JSON POST to the cash-shift endpoint, with an
 * "action" field that picks the operation. Reads, the X report and the online close go straight
 * through CallAsync. Opening, movements and the offline close go through WriteAsync, which hands
 * them to the journal when one is present and otherwise calls directly. A 409 on the online close
 * is turned into a CloseOutcome instead of an exception. ShiftOf and ReportOf parse replies and
 * turn missing fields into empty strings, zeros or nulls.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Money;

/// <summary>Итог попытки закрыть смену.</summary>
public abstract record CloseOutcome
{
    /// <summary>
    /// The private constructor means the three nested records are the only subclasses, so a switch
    /// over Closed, Recount and ReasonNeeded covers every outcome.
    /// </summary>
    private CloseOutcome() { }

    /// <summary>Смена закрыта; в ней Z-отчёт.</summary>
    public sealed record Closed(CashShiftRecord Shift) : CloseOutcome;

    /// <summary>Расхождение больше допуска: сначала пересчёт.</summary>
    public sealed record Recount(CloseRecount Required) : CloseOutcome;

    /// <summary>Пересчёт подтвердил расхождение больше допуска: нужна причина из списка.</summary>
    public sealed record ReasonNeeded(IReadOnlyList<string> Reasons, double? Discrepancy, double? Tolerance) : CloseOutcome;
}

/// <summary>
/// Смены кассы в облаке ({ApiBase}/cash-shift, POST {"action": …}): открытие, движения, X, закрытие, история,
/// поставщики. Облако хранит смены и движения и считает X/Z. Ответ не 2xx — <see cref="HttpRequestException"/> с кодом;
/// 409 на закрытии — пересчёт или причина (<see cref="CloseOutcome"/>). С журналом открытие, движения и закрытие без
/// связи идут через него: без ответа облака запись остаётся в журнале (смена — Pending, движение и закрытие — null).
/// </summary>
public sealed class CashShiftApi
{
    private readonly HttpClient _http;
    /// <summary>
    /// The base address is fetched again on every call, so a changed address applies from the next
    /// request.
    /// </summary>
    private readonly Func<CancellationToken, Task<string>> _apiBase;
    /// <summary>
    /// May yield null, and the request then goes without an Authorization header.
    /// </summary>
    private readonly Func<CancellationToken, Task<string?>> _idToken;
    /// <summary>
    /// Null means writes call the cloud directly and never report Queued.
    /// </summary>
    private readonly ShiftJournal? _journal;

    public CashShiftApi(HttpClient http, Func<CancellationToken, Task<string>> apiBase, Func<CancellationToken, Task<string?>> idToken,
        ShiftJournal? journal = null)
    {
        _http = http;
        _apiBase = apiBase;
        _idToken = idToken;
        _journal = journal;
    }

    /// <summary>
    /// Returns null when the reply body is empty or its "shift" is not a JSON object.
    /// </summary>
    public async Task<CashShiftRecord?> CurrentAsync(string locationId, CancellationToken ct) =>
        ShiftOf((await CallAsync(new JsonObject { ["action"] = "current", ["locationId"] = locationId }, ct)).Body?["shift"]);

    /// <summary><paramref name="cashier"/> — кто открывает (кассир по PIN); null — учётная запись кассы.</summary>
    public async Task<CashShiftRecord> OpenAsync(string locationId, double openingFloat, string? note, CashCount? count, CancellationToken ct,
        ShiftCashier? cashier = null)
    {
        // The id is "sh-" plus the first 12 hex digits of a GUID. It is sent as both the shift id
        // and the opId, so the journal entry and the shift share one key.
        var id = "sh-" + Guid.NewGuid().ToString("N")[..12];
        var (queued, body) = await WriteAsync(new JsonObject
        {
            ["action"] = "open",
            ["id"] = id,
            ["opId"] = id,
            ["locationId"] = locationId,
            ["openingFloat"] = openingFloat,
            ["note"] = note,
            ["count"] = CountJson(count),
            ["cashier"] = cashier is null ? null : new JsonObject { ["sub"] = cashier.Sub, ["name"] = cashier.Name },
        }, ct);
        // A queued open returns a local Pending record stamped with the current UTC time; Cashier
        // keeps its default.
        return queued
            ? new CashShiftRecord { Id = id, LocationId = locationId, OpeningFloat = openingFloat, OpenedAt = DateTimeOffset.UtcNow.ToString("O"), Pending = true }
            : ShiftOf(body?["shift"])!;
    }

    /// <summary>Записывает движение; ответ — X смены после него, null — движение ждёт в журнале.</summary>
    public async Task<CashReport?> MoveAsync(string shiftId, CashMovementType type, double amount, string? reason, SupplierPayout payout, bool printSlip, CancellationToken ct) =>
        ReportOf((await WriteAsync(new JsonObject
        {
            ["action"] = "move",
            ["opId"] = "mv-" + Guid.NewGuid().ToString("N")[..12],
            ["shiftId"] = shiftId,
            ["type"] = TypeWire(type),
            ["amount"] = amount,
            ["reason"] = reason,
            ["category"] = payout.Category,
            ["supplier"] = string.IsNullOrWhiteSpace(payout.Name) && payout.SupplierId is null && string.IsNullOrWhiteSpace(payout.Doc) ? null : new JsonObject
            {
                ["id"] = payout.SupplierId,
                ["name"] = payout.Name?.Trim(),
                ["doc"] = string.IsNullOrWhiteSpace(payout.Doc) ? null : payout.Doc.Trim(),
            },
            ["printSlip"] = printSlip,
        }, ct)).Body?["report"]);

    /// <summary>
    /// Goes through CallAsync, not the journal, so it only works with a cloud reply.
    /// </summary>
    public async Task<CashReport> XReportAsync(string shiftId, CancellationToken ct) =>
        ReportOf((await CallAsync(new JsonObject { ["action"] = "x", ["shiftId"] = shiftId }, ct)).Body?["report"])!;

    public async Task<CloseOutcome> CloseAsync(string shiftId, double counted, string? note, CashCount? count, string? reason, CancellationToken ct)
    {
        // Conflict is passed as allowed, so a 409 body is read instead of thrown. This call has no
        // opId and never uses the journal.
        var (status, body) = await CallAsync(new JsonObject
        {
            ["action"] = "close",
            ["shiftId"] = shiftId,
            ["counted"] = counted,
            ["note"] = note,
            ["count"] = CountJson(count),
            ["reason"] = reason,
        }, ct, HttpStatusCode.Conflict);
        // Any 2xx status counts as closed, and the shift in the body carries the Z report.
        if (status != HttpStatusCode.Conflict) return new CloseOutcome.Closed(ShiftOf(body?["shift"])!);
        // For "recount", firstCounted falls back to the counted value sent. For "reason", a
        // missing array gives an empty list and non-string items are dropped. Any other error,
        // including a missing one, throws with status 409.
        return (string?)body?["error"] switch
        {
            "recount" => new CloseOutcome.Recount(new CloseRecount((double?)body!["firstCounted"] ?? counted, (double?)body["discrepancy"], (double?)body["tolerance"])),
            "reason" => new CloseOutcome.ReasonNeeded(
                (body!["reasons"] as JsonArray ?? []).Select(r => (string?)r).OfType<string>().ToList(),
                (double?)body["discrepancy"], (double?)body["tolerance"]),
            var error => throw new HttpRequestException("cash-shift close: " + error, null, HttpStatusCode.Conflict),
        };
    }

    /// <summary>Закрытие без связи: облако примет подсчёт как есть, когда журнал его дошлёт. Ответ — закрытая смена с Z,
    /// null — закрытие ждёт в журнале.</summary>
    public async Task<CashShiftRecord?> CloseOfflineAsync(string shiftId, double counted, string? note, CashCount? count, string? reason, CancellationToken ct) =>
        ShiftOf((await WriteAsync(new JsonObject
        {
            ["action"] = "close",
            ["opId"] = "cl-" + Guid.NewGuid().ToString("N")[..12],
            ["shiftId"] = shiftId,
            ["counted"] = counted,
            ["note"] = note,
            ["count"] = CountJson(count),
            ["reason"] = reason,
            ["offline"] = true,
            ["closedAt"] = DateTimeOffset.UtcNow.ToString("O"),
        }, ct)).Body?["shift"]);

    public async Task<IReadOnlyList<CashShiftRecord>> HistoryAsync(string locationId, ShiftHistoryFilter filter, DateTimeOffset now, CancellationToken ct)
    {
        // Recent gives null bounds, so "from" and "to" go out as JSON null. An empty CashierSub is
        // sent as "".
        var (from, to) = ShiftHistoryFilters.Range(filter.Period, now);
        var body = (await CallAsync(new JsonObject
        {
            ["action"] = "history",
            ["locationId"] = locationId,
            ["cashierSub"] = filter.CashierSub,
            ["from"] = from?.ToString("O"),
            ["to"] = to?.ToString("O"),
        }, ct)).Body;
        // Items that are not objects become null in ShiftOf and are filtered out, as is a missing
        // "shifts" array.
        return (body?["shifts"] as JsonArray ?? []).Select(ShiftOf).OfType<CashShiftRecord>().ToList();
    }

    /// <summary>
    /// Non-object entries are skipped, and a missing id or name becomes "".
    /// </summary>
    public async Task<IReadOnlyList<SupplierCard>> SuppliersAsync(string query, CancellationToken ct) =>
        ((await CallAsync(new JsonObject { ["action"] = "suppliers", ["q"] = query }, ct)).Body?["suppliers"] as JsonArray ?? [])
            .OfType<JsonObject>().Select(s => new SupplierCard((string?)s["id"] ?? "", (string?)s["name"] ?? "")).ToList();

    /// <summary>
    /// PayIn falls to the default arm, so the three wire names are "payIn", "payOut" and "drop".
    /// </summary>
    public static string TypeWire(CashMovementType type) => type switch
    {
        CashMovementType.PayOut => "payOut",
        CashMovementType.Drop => "drop",
        _ => "payIn",
    };

    /// <summary>Запись: через журнал, если он есть (Queued — ответа облака ещё нет), иначе прямо.</summary>
    private async Task<(bool Queued, JsonNode? Body)> WriteAsync(JsonObject body, CancellationToken ct)
    {
        if (_journal is null) return (false, (await CallAsync(body, ct)).Body);
        // Every WriteAsync caller sets "opId", which is the key the journal sends under. A null
        // reply means the cloud has not answered yet, so the result is (true, null); a reply
        // string is parsed as JSON.
        var reply = await _journal.SendAsync((string)body["opId"]!, body, ct);
        return reply is null ? (true, null) : (false, JsonNode.Parse(reply));
    }

    private async Task<(HttpStatusCode Status, JsonNode? Body)> CallAsync(JsonObject body, CancellationToken ct, HttpStatusCode? allowed = null)
    {
        // TrimEnd keeps a base ending in "/" from producing "//cash-shift".
        var url = (await _apiBase(ct)).TrimEnd('/') + "/cash-shift";
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        if (await _idToken(ct) is { } token)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await _http.SendAsync(request, ct);
        // With allowed null, only 2xx passes. The exception names the action and the numeric
        // status, for example "cash-shift x: 500", and carries the status code.
        if (!response.IsSuccessStatusCode && response.StatusCode != allowed)
            throw new HttpRequestException($"cash-shift {(string?)body["action"]}: {(int)response.StatusCode}", null, response.StatusCode);
        var text = await response.Content.ReadAsStringAsync(ct);
        // A blank body gives a null Body, so callers then get a null shift or report.
        return (response.StatusCode, string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text));
    }

    /// <summary>
    /// A null count is sent as JSON null. Otherwise each item becomes a {value, count} pair,
    /// alongside the currency, rest and total.
    /// </summary>
    private static JsonObject? CountJson(CashCount? count) => count is null ? null : new JsonObject
    {
        ["currency"] = count.Currency,
        ["items"] = new JsonArray(count.Items.Select(i => (JsonNode)new JsonObject { ["value"] = i.Value, ["count"] = i.Count }).ToArray()),
        ["rest"] = count.Rest,
        ["total"] = count.Total,
    };

    /// <summary>
    /// A missing cashier node gives Sub "" and Name null.
    /// </summary>
    private static ShiftCashier CashierOf(JsonNode? n) => new((string?)n?["sub"] ?? "", (string?)n?["name"]);

    /// <summary>
    /// A missing node gives the line (0, 0), so Cash, Card and Other are never null.
    /// </summary>
    private static CashReportLine LineOf(JsonNode? n) => new((int?)n?["count"] ?? 0, (double?)n?["total"] ?? 0);

    /// <summary>
    /// Pending is never set here, so every parsed shift counts as confirmed by the cloud.
    /// </summary>
    public static CashShiftRecord? ShiftOf(JsonNode? n) => n is not JsonObject o ? null : new CashShiftRecord
    {
        Id = (string?)o["id"] ?? "",
        LocationId = (string?)o["locationId"] ?? "",
        Cashier = CashierOf(o["cashier"]),
        OpenedAt = (string?)o["openedAt"] ?? "",
        ClosedAt = (string?)o["closedAt"],
        OpeningFloat = (double?)o["openingFloat"] ?? 0,
        Report = ReportOf(o["report"]),
    };

    /// <summary>
    /// Tips and Tax stay null when the key is absent or holds JSON null; otherwise they are parsed
    /// like other lines. Companion, ServiceCharge, CashRounding and Donations are not read and keep
    /// their null defaults.
    /// </summary>
    public static CashReport? ReportOf(JsonNode? n) => n is not JsonObject o ? null : new CashReport
    {
        ShiftId = (string?)o["shiftId"] ?? "",
        Cashier = CashierOf(o["cashier"]),
        OpenedAt = (string?)o["openedAt"] ?? "",
        ClosedAt = (string?)o["closedAt"],
        OpeningFloat = (double?)o["openingFloat"] ?? 0,
        Cash = LineOf(o["cash"]),
        Card = LineOf(o["card"]),
        Other = LineOf(o["other"]),
        Tips = o["tips"] is null ? null : LineOf(o["tips"]),
        Tax = o["tax"] is null ? null : LineOf(o["tax"]),
        OrdersCount = (int?)o["ordersCount"] ?? 0,
        GrossSales = (double?)o["grossSales"] ?? 0,
        PayIn = (double?)o["payIn"] ?? 0,
        PayOut = (double?)o["payOut"] ?? 0,
        Drops = (double?)o["drops"] ?? 0,
        ExpectedCash = (double?)o["expectedCash"] ?? 0,
        CountedCash = (double?)o["countedCash"],
        Discrepancy = (double?)o["discrepancy"],
        Blind = (bool?)o["blind"] ?? false,
    };
}
