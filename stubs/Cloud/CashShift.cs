// Stand-in for the Garvora cloud's cash shifts ({ApiBase}/cash-shift, RPC style: POST {"action": …}). Shifts and
// their cash movements are kept in the rpc journal "cash-shift"; X and Z are counted from them and from the cash,
// card and other payments recorded on the location's orders while the shift was open, less the cash refunds the
// receipt registry recorded on the shift (cash sales are net of them). Close rule: a count off the
// expected cash by more than the location's tolerance asks for a recount first, then for a reason; a close made on the
// till offline (sent later from its journal) is kept as counted. A write repeated with the same "opId" is done once.
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class CashShiftRoutes
{
    private const string Journal = "cash-shift";
    private static readonly object Gate = new();
    private static readonly string[] Reasons = ["Ошибка сдачи", "Неучтённая выплата", "Ошибка подсчёта", "Другое"];

    public static void Map(WebApplication app, Buckets buckets, Accounts accounts, RpcStore rpc)
    {
        app.MapPost("/api/cash-shift", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            if (await AuthRoutes.Body(req) is not JsonObject body) return Results.BadRequest();
            lock (Gate)
                return Handle(body, staff, buckets, accounts, rpc);
        });
    }

    private static IResult Handle(JsonObject body, Staff staff, Buckets buckets, Accounts accounts, RpcStore rpc)
    {
        var records = rpc.Read(Journal);
        var shiftId = (string?)body["shiftId"];
        var shift = shiftId is null ? null : Shifts(records).FirstOrDefault(s => (string?)s["id"] == shiftId);
        // A write sent again with the same operation ("opId", the till's journal retrying) answers what it did the first time.
        if ((string?)body["opId"] is { Length: > 0 } op
            && records.Select(r => r["body"] as JsonObject).FirstOrDefault(b => (string?)b?["opId"] == op) is { } done)
        {
            var again = Shifts(records).FirstOrDefault(s => (string?)s["id"] == ((string?)done["shiftId"] ?? (string?)done["id"]));
            if (again is null) return Results.NotFound();
            if ((string?)done["action"] == "move")
                return Results.Json(new JsonObject { ["movement"] = done.DeepClone(), ["report"] = Report(again, records, buckets, accounts) });
            var answer = (JsonObject)again.DeepClone();
            if (answer["closedAt"] is not null) answer["report"] = Report(answer, records, buckets, accounts);
            return Results.Json(new JsonObject { ["shift"] = answer });
        }
        switch ((string?)body["action"])
        {
            case "current":
                var open = Shifts(records).LastOrDefault(s => (string?)s["locationId"] == (string?)body["locationId"] && s["closedAt"] is null);
                return Results.Json(new JsonObject { ["shift"] = open?.DeepClone() });

            case "open":
                if ((string?)body["locationId"] is not { Length: > 0 } loc || (double?)body["openingFloat"] is not >= 0) return Results.BadRequest();
                if (Shifts(records).Any(s => (string?)s["locationId"] == loc && s["closedAt"] is null))
                    return Results.Json(new JsonObject { ["error"] = "already_open" }, statusCode: 409);
                var opened = new JsonObject
                {
                    ["action"] = "open",
                    ["id"] = (string?)body["id"] is { Length: > 0 } given && Shifts(records).All(x => (string?)x["id"] != given)
                        ? given : "sh-" + (Shifts(records).Count() + 1),
                    ["opId"] = (string?)body["opId"],
                    ["locationId"] = loc,
                    ["openingFloat"] = (double)body["openingFloat"]!,
                    ["note"] = body["note"]?.DeepClone(),
                    ["count"] = body["count"]?.DeepClone(),
                    // The cashier the till names (one signed in by PIN), else the signed-in account.
                    ["cashier"] = body["cashier"] is JsonObject by && (string?)by["sub"] is { Length: > 0 } ? by.DeepClone() : new JsonObject { ["sub"] = staff.Id, ["name"] = staff.Name },
                    ["openedAt"] = DateTimeOffset.UtcNow.ToString("O"),
                };
                rpc.Append(Journal, opened, staff);
                return Results.Json(new JsonObject { ["shift"] = Shifts(rpc.Read(Journal)).Last().DeepClone() });

            case "move":
                if (shift is null || shift["closedAt"] is not null) return Results.Json(new JsonObject { ["error"] = "no_open_shift" }, statusCode: 409);
                if ((string?)body["type"] is not ("payIn" or "payOut" or "drop") || (double?)body["amount"] is not > 0) return Results.BadRequest();
                var move = (JsonObject)body.DeepClone();
                move["at"] = DateTimeOffset.UtcNow.ToString("O");
                if (move["supplier"] is JsonObject sup && (string?)sup["name"] is { Length: > 0 } supName && sup["id"] is null)
                    sup["id"] = "sup-" + Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(supName.Trim().ToLowerInvariant())))[..8];
                rpc.Append(Journal, move, staff);
                return Results.Json(new JsonObject { ["movement"] = move.DeepClone(), ["report"] = Report(shift, rpc.Read(Journal), buckets, accounts) });

            case "x":
                return shift is null ? Results.NotFound() : Results.Json(new JsonObject { ["report"] = Report(shift, records, buckets, accounts) });

            case "close":
                if (shift is null || shift["closedAt"] is not null) return Results.Json(new JsonObject { ["error"] = "no_open_shift" }, statusCode: 409);
                if ((double?)body["counted"] is not >= 0) return Results.BadRequest();
                var counted = (double)body["counted"]!;
                var x = Report(shift, records, buckets, accounts);
                var diff = Math.Round(counted - (double)x["expectedCash"]!, 2);
                var tolerance = (double?)Setting(buckets, accounts, (string)shift["locationId"]!, "cashTolerance");
                var attempts = records.Select(r => r["body"] as JsonObject)
                    .Count(b => (string?)b?["action"] == "close-attempt" && (string?)b["shiftId"] == shiftId);
                var blind = (bool?)x["blind"] == true;
                // A close made on the till without a connection is kept as counted: there is no one to recount.
                if (tolerance is { } tol && Math.Abs(diff) > tol && string.IsNullOrWhiteSpace((string?)body["reason"]) && (bool?)body["offline"] != true)
                {
                    if (attempts == 0)
                    {
                        rpc.Append(Journal, new JsonObject { ["action"] = "close-attempt", ["shiftId"] = shiftId, ["counted"] = counted }, staff);
                        return Results.Json(new JsonObject
                        {
                            ["error"] = "recount",
                            ["firstCounted"] = counted,
                            ["discrepancy"] = blind ? null : diff,
                            ["tolerance"] = tol,
                        }, statusCode: 409);
                    }
                    return Results.Json(new JsonObject
                    {
                        ["error"] = "reason",
                        ["discrepancy"] = blind ? null : diff,
                        ["tolerance"] = tol,
                        ["reasons"] = new JsonArray(Reasons.Select(r => (JsonNode)r).ToArray()),
                    }, statusCode: 409);
                }
                rpc.Append(Journal, new JsonObject
                {
                    ["action"] = "close",
                    ["shiftId"] = shiftId,
                    ["counted"] = counted,
                    ["note"] = body["note"]?.DeepClone(),
                    ["count"] = body["count"]?.DeepClone(),
                    ["reason"] = body["reason"]?.DeepClone(),
                    ["offline"] = (bool?)body["offline"] == true,
                    ["opId"] = (string?)body["opId"],
                    ["closedAt"] = (bool?)body["offline"] == true && (string?)body["closedAt"] is { } at ? at : DateTimeOffset.UtcNow.ToString("O"),
                }, staff);
                var after = rpc.Read(Journal);
                var closed = (JsonObject)Shifts(after).First(s => (string?)s["id"] == shiftId).DeepClone();
                closed["report"] = Report(closed, after, buckets, accounts);
                return Results.Json(new JsonObject { ["shift"] = closed });

            case "history":
                var from = DateTimeOffset.TryParse((string?)body["from"], out var f) ? f : (DateTimeOffset?)null;
                var to = DateTimeOffset.TryParse((string?)body["to"], out var t) ? t : (DateTimeOffset?)null;
                var cashier = (string?)body["cashierSub"] ?? "";
                var closedShifts = Shifts(records)
                    .Where(s => (string?)s["locationId"] == (string?)body["locationId"] && s["closedAt"] is not null)
                    .Where(s => cashier.Length == 0 || (string?)s["cashier"]?["sub"] == cashier)
                    .Where(s => DateTimeOffset.Parse((string)s["closedAt"]!) is var at && (from is null || at >= from) && (to is null || at < to))
                    .Reverse().Take(50);
                return Results.Json(new JsonObject { ["shifts"] = new JsonArray(closedShifts.Select(s =>
                {
                    var kept = (JsonObject)s.DeepClone();
                    kept["report"] = Report(kept, records, buckets, accounts);
                    return (JsonNode)kept;
                }).ToArray()) });

            case "suppliers":
                var q = ((string?)body["q"] ?? "").Trim();
                var cards = records.Select(r => r["body"]?["supplier"]).OfType<JsonObject>()
                    .Where(s => (string?)s["name"] is { } n && n.Contains(q, StringComparison.OrdinalIgnoreCase) && s["id"] is not null)
                    .GroupBy(s => (string)s["id"]!)
                    .Select(g => (JsonNode)new JsonObject { ["id"] = g.Key, ["name"] = (string?)g.Last()["name"] });
                return Results.Json(new JsonObject { ["suppliers"] = new JsonArray(cards.ToArray()) });
        }
        return Results.BadRequest();
    }

    /// <summary>Shifts as they stand now: each "open" with its "close" folded in (and its Z report once closed).</summary>
    private static IEnumerable<JsonObject> Shifts(IReadOnlyList<JsonObject> records)
    {
        var bodies = records.Select(r => r["body"] as JsonObject).OfType<JsonObject>().ToList();
        foreach (var open in bodies.Where(b => (string?)b["action"] == "open"))
        {
            var shift = (JsonObject)open.DeepClone();
            shift.Remove("action");
            if (bodies.LastOrDefault(b => (string?)b["action"] == "close" && (string?)b["shiftId"] == (string?)open["id"]) is { } close)
            {
                shift["closedAt"] = (string?)close["closedAt"];
                shift["counted"] = (double?)close["counted"];
                shift["reason"] = close["reason"]?.DeepClone();
            }
            yield return shift;
        }
    }

    /// <summary>X (open shift) or Z (closed): float, payments by method, movements, expected cash, count and gap.</summary>
    private static JsonObject Report(JsonObject shift, IReadOnlyList<JsonObject> records, Buckets buckets, Accounts accounts)
    {
        var id = (string)shift["id"]!;
        var loc = (string)shift["locationId"]!;
        var from = DateTimeOffset.Parse((string)shift["openedAt"]!);
        var closedAt = (string?)shift["closedAt"];
        var to = closedAt is null ? DateTimeOffset.MaxValue : DateTimeOffset.Parse(closedAt);
        var moves = records.Select(r => r["body"] as JsonObject).OfType<JsonObject>()
            .Where(b => (string?)b["action"] == "move" && (string?)b["shiftId"] == id).ToList();
        double Moves(string type) => Math.Round(moves.Where(m => (string?)m["type"] == type).Sum(m => (double)m["amount"]!), 2);

        var payments = new List<(string Order, string Method, double Amount, double Tip)>();
        foreach (var entry in buckets.List("garvora-orders", $"orders/{loc}/"))
        {
            var order = JsonNode.Parse(File.ReadAllText(buckets.PathOf("garvora-orders", (string)entry!["key"]!)!))!.AsObject();
            foreach (var p in (order["payments"] as JsonArray ?? []).OfType<JsonObject>())
                if (DateTimeOffset.TryParse((string?)p["at"], out var at) && at >= from && at < to)
                    payments.Add(((string)order["orderId"]!, (string?)p["method"] ?? "other", (double?)p["amount"] ?? 0, (double?)p["tip"] ?? 0));
            // A change of payment method takes its amount off one method and onto the other in the shift open when it
            // was made: the sale's while that is open ("original"), else the current one.
            foreach (var a in (order["paymentAdjustments"] as JsonArray ?? []).OfType<JsonObject>())
                if (DateTimeOffset.TryParse((string?)a["at"], out var at) && at >= from && at < to)
                {
                    payments.Add(((string)order["orderId"]!, (string?)a["from"] ?? "other", -((double?)a["amount"] ?? 0), 0));
                    payments.Add(((string)order["orderId"]!, (string?)a["to"] ?? "other", (double?)a["amount"] ?? 0, 0));
                }
        }
        JsonObject Line(IEnumerable<(string Order, string Method, double Amount, double Tip)> list) =>
            new() { ["count"] = list.Count(), ["total"] = Math.Round(list.Sum(p => p.Amount), 2) };
        // Cash refunds of this shift from the receipt registry's copy (negative totals).
        var registry = buckets.PathOf("db.receipts.example", $"users/{accounts.OwnerId}/receipts/{loc}.db");
        if (registry is not null && File.Exists(registry))
        {
            using var db = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={registry};Mode=ReadOnly;Pooling=False");
            db.Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT body FROM receipts";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                if (JsonNode.Parse(reader.GetString(0)) is JsonObject r && (string?)r["type"] == "refund" && (string?)r["shiftId"] == id
                    && (string?)r["payMethod"] == "cash")
                    payments.Add(((string?)r["orderId"] ?? (string)r["id"]!, "cash", (double?)r["total"] ?? 0, 0));
        }
        var cash = payments.Where(p => p.Method == "cash").ToList();
        var opening = (double)shift["openingFloat"]!;
        var expected = Math.Round(opening + cash.Sum(p => p.Amount) + Moves("payIn") - Moves("payOut") - Moves("drop"), 2);
        var counted = (double?)shift["counted"];
        var blind = (bool?)Setting(buckets, accounts, loc, "blindClose") == true;
        return new JsonObject
        {
            ["shiftId"] = id,
            ["cashier"] = shift["cashier"]?.DeepClone(),
            ["openedAt"] = (string?)shift["openedAt"],
            ["closedAt"] = closedAt,
            ["openingFloat"] = opening,
            ["cash"] = Line(cash),
            ["card"] = Line(payments.Where(p => p.Method == "card")),
            ["other"] = Line(payments.Where(p => p.Method is not ("cash" or "card"))),
            ["tips"] = new JsonObject { ["count"] = payments.Count(p => p.Tip > 0), ["total"] = Math.Round(payments.Sum(p => p.Tip), 2) },
            ["ordersCount"] = payments.Select(p => p.Order).Distinct().Count(),
            ["grossSales"] = Math.Round(payments.Sum(p => p.Amount - p.Tip), 2),
            ["payIn"] = Moves("payIn"),
            ["payOut"] = Moves("payOut"),
            ["drops"] = Moves("drop"),
            ["expectedCash"] = expected,
            ["countedCash"] = counted,
            ["discrepancy"] = counted is { } c ? Math.Round(c - expected, 2) : null,
            ["blind"] = blind,
        };
    }

    /// <summary>A location's setting from its settings.json, where the till reads it too (cashTolerance, blindClose).</summary>
    private static JsonNode? Setting(Buckets buckets, Accounts accounts, string locationId, string name)
    {
        var path = buckets.PathOf("garvora-data", $"users/{accounts.OwnerId}/locations/{locationId}/settings.json");
        if (path is null || !File.Exists(path)) return null;
        return JsonNode.Parse(File.ReadAllText(path))?[name];
    }
}
