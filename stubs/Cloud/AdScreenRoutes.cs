// Stand-in for the Garvora cloud's ad screens of a location (no ad network): what the screens play — their list and
// the items with their picture or video and its seconds — is the object "ad-screen/{location}.json" put in storage
// ({"monitors":[{"id","name"}],"items":[{"id","title","type","price","media":{"kind","url","durationSec"}}]}); the
// till's changes (pause, resume, on/off, items taken off and back) are kept in order in the rpc journal
// "ad-screen-{location}" and applied over it. Only a manager or an owner may change them (else 403 "forbidden").
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class AdScreenRoutes
{
    public static void Map(WebApplication app, Buckets buckets, Accounts accounts, RpcStore rpc)
    {
        // GET {ApiBase}/ad-screen/{location} → {monitors, locationPause, items, excluded}.
        app.MapGet("/api/ad-screen/{location}", (HttpRequest req, string location) =>
            accounts.Check(req) is null ? Results.Unauthorized() : Results.Json(State(buckets, rpc, location)));

        // POST {ApiBase}/ad-screen/{location}/ops {"ops":[…]} → the new state.
        app.MapPost("/api/ad-screen/{location}/ops", async (HttpRequest req, string location) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            if (staff.Role is not ("manager" or "owner"))
                return Results.Json(new JsonObject { ["error"] = "forbidden" }, statusCode: 403);
            var ops = (await AuthRoutes.Body(req))["ops"] as JsonArray ?? [];
            var monitors = Content(buckets, location)["monitors"] as JsonArray ?? [];
            foreach (var op in ops.OfType<JsonObject>())
            {
                if ((string?)op["monitorId"] is { } m && !monitors.Any(x => (string?)x?["id"] == m))
                    return Results.Json(new JsonObject { ["error"] = "unknown_monitor" }, statusCode: 404);
            }
            foreach (var op in ops.OfType<JsonObject>()) rpc.Append("ad-screen-" + location, op, staff);
            return Results.Json(State(buckets, rpc, location));
        });
    }

    private static JsonObject Content(Buckets buckets, string location)
    {
        var path = buckets.PathOf("ad-screen", location + ".json");
        return path is not null && File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))!.AsObject() : new JsonObject();
    }

    private static JsonObject State(Buckets buckets, RpcStore rpc, string location)
    {
        var content = Content(buckets, location);
        var items = (JsonArray)(content["items"]?.DeepClone() ?? new JsonArray());
        var monitors = (content["monitors"] as JsonArray ?? []).OfType<JsonObject>()
            .Select(m => new JsonObject { ["id"] = m["id"]?.DeepClone(), ["name"] = m["name"]?.DeepClone(), ["enabled"] = true }).ToList();
        JsonNode? locationPause = null;
        var excluded = new List<JsonObject>();
        JsonObject Pause(JsonObject op) => new() { ["until"] = op["until"]?.DeepClone(), ["reason"] = op["reason"]?.DeepClone() };
        foreach (var op in rpc.Read("ad-screen-" + location).Select(r => r["body"]).OfType<JsonObject>())
        {
            var monitor = monitors.FirstOrDefault(m => (string?)m["id"] == (string?)op["monitorId"]);
            switch ((string?)op["op"])
            {
                case "pause" when monitor is not null: monitor["pause"] = Pause(op); break;
                case "resume" when monitor is not null: monitor.Remove("pause"); break;
                case "setEnabled" when monitor is not null: monitor["enabled"] = (bool?)op["enabled"] ?? true; break;
                case "pauseLocation": locationPause = Pause(op); break;
                case "resumeLocation": locationPause = null; break;
                case "exclude":
                case "include":
                    // One mark per item and screen: a new one replaces the old, "include" only drops it.
                    excluded.RemoveAll(e => (string?)e["itemId"] == (string?)op["itemId"] && (string?)e["monitorId"] == (string?)op["monitorId"]);
                    if ((string?)op["op"] == "exclude")
                        excluded.Add(new JsonObject
                        {
                            ["itemId"] = op["itemId"]?.DeepClone(), ["monitorId"] = op["monitorId"]?.DeepClone(),
                            ["until"] = op["until"]?.DeepClone(), ["reason"] = op["reason"]?.DeepClone(),
                        });
                    break;
            }
        }
        var now = DateTimeOffset.UtcNow;
        bool Live(JsonObject e) => (string?)e["until"] is not { } u || DateTimeOffset.Parse(u) > now;
        // A screen plays the items not taken off it or off every screen.
        foreach (var m in monitors)
            m["slides"] = items.Count(i => !excluded.Any(e => Live(e) && (string?)e["itemId"] == (string?)i?["id"]
                && ((string?)e["monitorId"] is null || (string?)e["monitorId"] == (string?)m["id"])));
        return new JsonObject
        {
            ["monitors"] = new JsonArray([.. monitors]),
            ["locationPause"] = locationPause,
            ["items"] = items,
            ["excluded"] = new JsonArray([.. excluded]),
        };
    }
}
