// Stand-in for the Garvora cloud's manager call ({ApiBase}/manager-assist): a till calls the location's managers;
// the stand-in sends the call over the live feed to the owner's managers (other than the caller), keeps it in the
// RPC store, answers how many were called, and refuses a second call from the same location within a minute.
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class ManagerAssistRoutes
{
    private static readonly TimeSpan Pause = TimeSpan.FromSeconds(60);

    public static void Map(WebApplication app, Accounts accounts, RpcStore rpc, Feed feed)
    {
        app.MapPost("/api/manager-assist", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            if (await AuthRoutes.Body(req) is not JsonObject body || (string?)body["locationId"] is not { Length: > 0 } loc)
                return Results.BadRequest();
            var journal = "manager-assist-" + loc;
            if (rpc.Read(journal).LastOrDefault() is { } last && DateTimeOffset.TryParse((string?)last["at"], out var at)
                && DateTimeOffset.UtcNow - at < Pause)
                return Results.StatusCode(429);
            var managers = accounts.Staff.Where(s => s.Role is "owner" or "manager" && s.Id != staff.Id).Select(s => s.Id).ToList();
            body["to"] = new JsonArray(managers.Select(m => (JsonNode)m).ToArray());
            rpc.Append(journal, body, staff);
            if (managers.Count > 0)
                feed.Publish(new JsonObject { ["type"] = "manager-assist", ["call"] = body.DeepClone() }.ToJsonString());
            return Results.Json(new JsonObject { ["called"] = managers.Count });
        });
    }
}
