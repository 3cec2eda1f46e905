// Stand-in for the Garvora cloud's guest-facing services at a location: the online payment providers connected to it
// ({ApiBase}/payments/providers, read from the location's "paymentProviders" in the owner's locations.json; no
// provider is called).
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class GuestRoutes
{
    public static void Map(WebApplication app, Buckets buckets, Accounts accounts, RpcStore rpc, Feed feed)
    {
        app.MapGet("/api/payments/providers", (HttpRequest req, string locationId) =>
        {
            if (accounts.Check(req) is null) return Results.Unauthorized();
            var providers = Location(buckets, accounts, locationId)?["paymentProviders"]?.DeepClone() as JsonArray ?? [];
            return Results.Json(new JsonObject { ["providers"] = providers });
        });
    }

    /// <summary>A location's entry in the owner's locations.json.</summary>
    private static JsonObject? Location(Buckets buckets, Accounts accounts, string locationId)
    {
        var path = buckets.PathOf("garvora-data", $"users/{accounts.OwnerId}/locations.json");
        if (path is null || !File.Exists(path)) return null;
        var locations = JsonNode.Parse(File.ReadAllText(path))?["locations"] as JsonArray ?? [];
        return locations.OfType<JsonObject>().FirstOrDefault(l => (string?)l["id"] == locationId);
    }
}
