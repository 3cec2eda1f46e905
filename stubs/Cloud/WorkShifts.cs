// Stand-in for the Garvora cloud's staff schedule ({ApiBase}/staff/shifts) and work-shift change requests
// ({ApiBase}/staff/shift-change). The schedule is the owner's schedule.json in the data bucket (seeded, its days moved so
// that the first is the day the stand-in seeds: MoveSeedDays); a change request is kept in the rpc journal "shift-change"
// as pending, for a manager to decide. The time clock
// ({ApiBase}/staff/clock) keeps clock-in/out and break marks in the rpc journal "time-clock" and answers each person's
// state from them; a clock-out with the person's bills still open (any location) is answered 409 until confirmed;
// a wrong PIN is 403, a mark that does not fit the state (in twice, break while out) 422.
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class WorkShiftRoutes
{
    public static void Map(WebApplication app, Buckets buckets, Accounts accounts, RpcStore rpc)
    {
        MapClock(app, buckets, accounts, rpc);
        // GET {ApiBase}/staff/shifts?sub=st-2 → that staff member's shifts not yet over (all staff without sub).
        app.MapGet("/api/staff/shifts", (HttpRequest req, string? sub) =>
        {
            if (accounts.Check(req) is null) return Results.Unauthorized();
            var now = DateTimeOffset.UtcNow;
            var shifts = Schedule(buckets, accounts)
                .Where(s => sub is null || (string?)s["staff"] == sub)
                .Where(s => DateTimeOffset.TryParse((string?)s["end"], out var end) && end > now)
                .OrderBy(s => (string?)s["start"], StringComparer.Ordinal)
                .Select(s => (JsonNode)s.DeepClone());
            return Results.Json(new JsonObject { ["shifts"] = new JsonArray(shifts.ToArray()) });
        });

        // POST {ApiBase}/staff/shift-change {"shiftId", "start": "HH:mm", "end": "HH:mm", "reason", "sub"?} → the pending request;
        // "sub" is the staff member who works the till by PIN (else the account's own).
        app.MapPost("/api/staff/shift-change", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } by) return Results.Unauthorized();
            if (await AuthRoutes.Body(req) is not JsonObject body) return Results.BadRequest();
            if (accounts.Staff.FirstOrDefault(s => s.Id == ((string?)body["sub"] ?? by.Id)) is not { } staff) return Results.NotFound();
            var shift = Schedule(buckets, accounts).FirstOrDefault(s => (string?)s["id"] == (string?)body["shiftId"]);
            if (shift is null) return Results.NotFound();
            if ((string?)shift["staff"] != staff.Id) return Results.Json(new JsonObject { ["error"] = "not_your_shift" }, statusCode: 403);
            if (!TimeOnly.TryParse((string?)body["start"], out var start) || !TimeOnly.TryParse((string?)body["end"], out var end) || start == end)
                return Results.Json(new JsonObject { ["error"] = "bad_time" }, statusCode: 400);
            var request = (JsonObject)body.DeepClone();
            request["id"] = "sc-" + (rpc.Read("shift-change").Count + 1);
            request["status"] = "pending";
            request["staffName"] = staff.Name;
            rpc.Append("shift-change", request, by);
            return Results.Json(request);
        });
    }

    private static readonly string[] ClockActions = ["in", "out", "breakStart", "breakEnd"];

    private static void MapClock(WebApplication app, Buckets buckets, Accounts accounts, RpcStore rpc)
    {
        // GET {ApiBase}/staff/clock?subs=st-1,st-2 → each person's state: out / in / break, since when, today's shift.
        app.MapGet("/api/staff/clock", (HttpRequest req, string? subs) =>
        {
            if (accounts.Check(req) is null) return Results.Unauthorized();
            var marks = rpc.Read("time-clock").Select(r => r["body"]).OfType<JsonObject>().ToList();
            var people = (subs ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(sub => (JsonNode)StateOf(sub, marks, buckets, accounts));
            return Results.Json(new JsonObject { ["people"] = new JsonArray(people.ToArray()) });
        });

        // POST {ApiBase}/staff/clock {"sub", "action": in|out|breakStart|breakEnd, "locationId", "pin"?, "confirm"?}.
        app.MapPost("/api/staff/clock", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } by) return Results.Unauthorized();
            if (await AuthRoutes.Body(req) is not JsonObject body || (string?)body["sub"] is not { Length: > 0 } sub
                || !ClockActions.Contains((string?)body["action"])) return Results.BadRequest();
            if (accounts.Staff.FirstOrDefault(s => s.Id == sub) is not { } person) return Results.NotFound();
            if ((string?)body["pin"] is { } pin && pin != person.Pin) return Results.Json(new JsonObject { ["error"] = "pin" }, statusCode: 403);
            var marks = rpc.Read("time-clock").Select(r => r["body"]).OfType<JsonObject>().ToList();
            var state = (string?)StateOf(sub, marks, buckets, accounts)["state"];
            var action = (string)body["action"]!;
            var error = (action, state) switch
            {
                ("in", not "out") => "already_in",
                ("out" or "breakStart", "out") => "not_in",
                ("breakStart", "break") => "on_break",
                ("breakEnd", not "break") => "not_on_break",
                _ => null,
            };
            if (error != null) return Results.Json(new JsonObject { ["error"] = error }, statusCode: 422);
            if (action == "out" && (bool?)body["confirm"] != true)
            {
                var open = buckets.List("garvora-orders", "orders/")
                    .Select(e => JsonNode.Parse(File.ReadAllText(buckets.PathOf("garvora-orders", (string)e!["key"]!)!))!)
                    .Count(o => (string?)o["status"] == "open" && (string?)o["waiterName"] == person.Name);
                if (open > 0) return Results.Json(new JsonObject { ["error"] = "open_checks", ["count"] = open, ["canConfirm"] = true }, statusCode: 409);
            }
            var now = DateTimeOffset.UtcNow;
            var shift = TodayShift(sub, now, buckets, accounts);
            string? review = null;
            if (shift is not null && action == "out" && DateTimeOffset.Parse((string)shift["end"]!) - now > TimeSpan.FromMinutes(15)) review = "pending";
            if (shift is not null && action == "in" && now - DateTimeOffset.Parse((string)shift["start"]!) > TimeSpan.FromMinutes(15)) review = "noted";
            var mark = new JsonObject { ["sub"] = sub, ["action"] = action, ["at"] = now.ToString("O"), ["locationId"] = (string?)body["locationId"], ["by"] = by.Id, ["review"] = review };
            rpc.Append("time-clock", mark, by);
            return Results.Json(mark);
        });
    }

    private static JsonObject? TodayShift(string sub, DateTimeOffset now, Buckets buckets, Accounts accounts) =>
        Schedule(buckets, accounts).FirstOrDefault(s => (string?)s["staff"] == sub
            && DateTimeOffset.TryParse((string?)s["start"], out var start) && DateTimeOffset.TryParse((string?)s["end"], out var end)
            && start - TimeSpan.FromHours(6) <= now && now <= end + TimeSpan.FromHours(6));

    /// <summary>A person's clock state from their marks: the last in/out decides, a break start after the in without its
    /// end means on break.</summary>
    private static JsonObject StateOf(string sub, List<JsonObject> marks, Buckets buckets, Accounts accounts)
    {
        var own = marks.Where(m => (string?)m["sub"] == sub).ToList();
        var lastInOut = own.LastOrDefault(m => (string?)m["action"] is "in" or "out");
        var lastBreak = own.LastOrDefault(m => (string?)m["action"] is "breakStart" or "breakEnd");
        var inNow = (string?)lastInOut?["action"] == "in";
        var onBreak = inNow && (string?)lastBreak?["action"] == "breakStart"
            && string.CompareOrdinal((string?)lastBreak["at"], (string?)lastInOut!["at"]) > 0;
        var shift = TodayShift(sub, DateTimeOffset.UtcNow, buckets, accounts);
        var lastIn = own.LastOrDefault(m => (string?)m["action"] == "in");
        return new JsonObject
        {
            ["sub"] = sub,
            ["state"] = onBreak ? "break" : inNow ? "in" : "out",
            ["since"] = inNow ? (string?)lastInOut!["at"] : lastIn is null ? null : (string?)lastIn["at"],
            ["breakSince"] = onBreak ? (string?)lastBreak!["at"] : null,
            ["shift"] = shift is null && lastIn is null ? null : new JsonObject
            {
                ["plannedStart"] = (string?)shift?["start"],
                ["plannedEnd"] = (string?)shift?["end"],
                ["actualStart"] = lastIn is null ? null : (string?)lastIn["at"],
                ["actualEnd"] = !inNow && lastInOut is not null ? (string?)lastInOut["at"] : null,
            },
        };
    }

    /// <summary>Moves the seed's shift days so that the first one is today (the shift's own offset); times stay. Answers
    /// the days moved.</summary>
    public static int MoveSeedDays(JsonObject seed)
    {
        if (seed["objects"]?[$"garvora-data/users/{seed["owner"]?["id"]}/schedule.json"]?["shifts"] is not JsonArray shifts || shifts.Count == 0) return 0;
        var first = shifts.Select(s => DateTimeOffset.Parse((string)s!["start"]!)).Min();
        var days = (DateTimeOffset.UtcNow.ToOffset(first.Offset).Date - first.Date).Days;
        foreach (var s in shifts.OfType<JsonObject>())
            foreach (var key in new[] { "start", "end" })
                s[key] = DateTimeOffset.Parse((string)s[key]!).AddDays(days).ToString("yyyy-MM-ddTHH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture);
        return days;
    }

    internal static IEnumerable<JsonObject> Schedule(Buckets buckets, Accounts accounts)
    {
        var path = buckets.PathOf("garvora-data", $"users/{accounts.OwnerId}/schedule.json");
        return path is not null && File.Exists(path)
            ? (JsonNode.Parse(File.ReadAllText(path))?["shifts"] as JsonArray ?? []).OfType<JsonObject>().ToList()
            : [];
    }
}
