// Stand-in for the Garvora cloud's staff schedule ({ApiBase}/staff/shifts) and work-shift change requests
// ({ApiBase}/staff/shift-change). The schedule is the owner's schedule.json in the data bucket (seeded); a change
// request is kept in the rpc journal "shift-change" as pending, for a manager to decide.
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class WorkShiftRoutes
{
    public static void Map(WebApplication app, Buckets buckets, Accounts accounts, RpcStore rpc)
    {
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

        // POST {ApiBase}/staff/shift-change {"shiftId", "start": "HH:mm", "end": "HH:mm", "reason"} → the pending request.
        app.MapPost("/api/staff/shift-change", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            if (await AuthRoutes.Body(req) is not JsonObject body) return Results.BadRequest();
            var shift = Schedule(buckets, accounts).FirstOrDefault(s => (string?)s["id"] == (string?)body["shiftId"]);
            if (shift is null) return Results.NotFound();
            if ((string?)shift["staff"] != staff.Id) return Results.Json(new JsonObject { ["error"] = "not_your_shift" }, statusCode: 403);
            if (!TimeOnly.TryParse((string?)body["start"], out var start) || !TimeOnly.TryParse((string?)body["end"], out var end) || start == end)
                return Results.Json(new JsonObject { ["error"] = "bad_time" }, statusCode: 400);
            var request = (JsonObject)body.DeepClone();
            request["id"] = "sc-" + (rpc.Read("shift-change").Count + 1);
            request["status"] = "pending";
            request["staffName"] = staff.Name;
            rpc.Append("shift-change", request, staff);
            return Results.Json(request);
        });
    }

    internal static IEnumerable<JsonObject> Schedule(Buckets buckets, Accounts accounts)
    {
        var path = buckets.PathOf("garvora-data", $"users/{accounts.OwnerId}/schedule.json");
        return path is not null && File.Exists(path)
            ? (JsonNode.Parse(File.ReadAllText(path))?["shifts"] as JsonArray ?? []).OfType<JsonObject>().ToList()
            : [];
    }
}
