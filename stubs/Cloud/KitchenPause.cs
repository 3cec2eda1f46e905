// Stand-in for the Garvora cloud's kitchen pause ({ApiBase}/kitchen-pause): a location's pause state as the till
// last wrote it (open / busy with extra minutes / paused until a time), kept in the RPC store and fed live.
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class KitchenPauseRoutes
{
    public static void Map(WebApplication app, Accounts accounts, RpcStore rpc, Feed feed)
    {
        app.MapGet("/api/kitchen-pause", (HttpRequest req, string locationId) =>
        {
            if (accounts.Check(req) is null) return Results.Unauthorized();
            var last = rpc.Read("kitchen-pause-" + locationId).LastOrDefault();
            return Results.Json(last?["body"]?.DeepClone() ?? new JsonObject { ["locationId"] = locationId, ["mode"] = "open" });
        });

        app.MapPost("/api/kitchen-pause", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            // Pausing a kitchen is a hall admin's call.
            if (staff.Role is not ("owner" or "manager")) return Results.StatusCode(403);
            if (await AuthRoutes.Body(req) is not JsonObject body || (string?)body["locationId"] is not { Length: > 0 } loc
                || (string?)body["mode"] is not ("open" or "busy" or "paused"))
                return Results.BadRequest();
            body["by"] = staff.Name;
            rpc.Append("kitchen-pause-" + loc, body, staff);
            feed.Publish(new JsonObject { ["type"] = "kitchen-pause", ["state"] = body.DeepClone() }.ToJsonString());
            return Results.Json(body);
        });
    }
}
