// Stand-in for the Garvora cloud's orders list of an account ({ApiBase}/orders/aggregate): every order the
// account's locations keep in the orders bucket, as stored, in one document {"orders": [...], "asOf": "..."}.
// The till's live list reads it and keeps the last answer as its stale-while-revalidate copy.
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class OrdersAggregateRoutes
{
    private const string Bucket = "garvora-orders";

    public static void Map(WebApplication app, Buckets buckets, Accounts accounts)
    {
        app.MapGet("/api/orders/aggregate", (HttpRequest req) =>
        {
            if (accounts.Check(req) is null) return Results.Unauthorized();
            var orders = buckets.List(Bucket, "orders/")
                .Select(e => buckets.PathOf(Bucket, (string)e!["key"]!))
                .Where(path => path is not null && File.Exists(path))
                .Select(path => JsonNode.Parse(File.ReadAllText(path!)))
                .OfType<JsonObject>()
                .OrderBy(o => (string?)o["locationId"], StringComparer.Ordinal)
                .ThenBy(o => (int?)o["orderNumber"] ?? 0);
            return Results.Json(new JsonObject
            {
                ["orders"] = new JsonArray(orders.Select(o => (JsonNode)o).ToArray()),
                ["asOf"] = DateTimeOffset.UtcNow.ToString("O"),
            });
        });
    }
}
