// Stand-in for the Garvora cloud's shift tasks ({ApiBase}/tasks/board, {ApiBase}/tasks/toggle): the location's task
// list is its tasks.json in the data bucket (seeded); done / reopen marks are kept in the rpc journal "tasks" and
// folded into the board it answers.
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class TaskRoutes
{
    public static void Map(WebApplication app, Buckets buckets, Accounts accounts, RpcStore rpc)
    {
        app.MapPost("/api/tasks/board", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is null) return Results.Unauthorized();
            var loc = (string?)(await AuthRoutes.Body(req))["locationId"];
            return loc is null ? Results.BadRequest() : Results.Json(Board(loc, buckets, accounts, rpc));
        });

        app.MapPost("/api/tasks/toggle", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            var body = await AuthRoutes.Body(req);
            if ((string?)body["locationId"] is not { } loc || (string?)body["taskId"] is not { } id) return Results.BadRequest();
            if (!Board(loc, buckets, accounts, rpc)["tasks"]!.AsArray().Any(t => (string?)t!["id"] == id)) return Results.NotFound();
            rpc.Append("tasks", new JsonObject
            {
                ["locationId"] = loc,
                ["taskId"] = id,
                ["done"] = (bool?)body["done"] == true,
                ["by"] = new JsonObject { ["sub"] = staff.Id, ["name"] = staff.Name },
                ["at"] = DateTimeOffset.UtcNow.ToString("O"),
            }, staff);
            return Results.Json(Board(loc, buckets, accounts, rpc)["tasks"]!.AsArray().First(t => (string?)t!["id"] == id)!.DeepClone());
        });
    }

    private static JsonObject Board(string loc, Buckets buckets, Accounts accounts, RpcStore rpc)
    {
        var path = buckets.PathOf("garvora-data", $"users/{accounts.OwnerId}/locations/{loc}/tasks.json");
        var board = path is not null && File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))!.AsObject() : new JsonObject();
        var tasks = board["tasks"] as JsonArray ?? [];
        var marks = rpc.Read("tasks").Select(r => r["body"]).OfType<JsonObject>().Where(m => (string?)m["locationId"] == loc).ToList();
        foreach (var task in tasks.OfType<JsonObject>())
        {
            if (marks.LastOrDefault(m => (string?)m["taskId"] == (string?)task["id"]) is not { } last) continue;
            var reopened = !(bool)last["done"]! && marks.Any(m => (string?)m["taskId"] == (string?)task["id"] && (bool?)m["done"] == true);
            task["status"] = (bool)last["done"]! ? "done" : reopened ? "open" : task["status"]?.DeepClone();
            task["doneBy"] = (bool)last["done"]! ? last["by"]!.DeepClone() : null;
            task["doneAt"] = (bool)last["done"]! ? (string?)last["at"] : null;
            task["reopened"] = reopened;
        }
        return new JsonObject { ["tasks"] = tasks.DeepClone(), ["tags"] = board["tags"]?.DeepClone() ?? new JsonArray() };
    }
}
