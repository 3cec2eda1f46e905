// Stand-in for the Garvora cloud's layaway on an open order ({ApiBase}/orders/{id}/layaway): the hold (due date, guest,
// note) is stored on the order; deposits are the order's payments marked "advance" (posted to /payments, which closes
// the order once they cover it). A hold written with "cancelledAt" cancels the order and marks its deposits returned.
using System.Text;
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class LayawayRoutes
{
    private const string Bucket = "garvora-orders";
    private static readonly object Gate = new();

    public static void Map(WebApplication app, Buckets buckets, Accounts accounts, Feed feed)
    {
        app.MapPost("/api/orders/{orderId}/layaway", async (HttpRequest req, string orderId) =>
        {
            if (accounts.Check(req) is null) return Results.Unauthorized();
            if (await AuthRoutes.Body(req) is not JsonObject body || (string?)body["locationId"] is not { Length: > 0 } loc
                || body["layaway"] is not JsonObject lay || buckets.PathOf(Bucket, $"orders/{loc}/{orderId}.json") is not { } path)
                return Results.BadRequest();
            JsonObject order;
            lock (Gate)
            {
                if (!File.Exists(path)) return Results.NotFound();
                order = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
                if ((string?)order["status"] is "paid" or "cancelled") return Results.Conflict();
                var now = DateTimeOffset.UtcNow.ToString("O");
                lay = (JsonObject)lay.DeepClone();
                lay["hold"] ??= "held";
                order["layaway"] = lay;
                if (lay["cancelledAt"] is not null)
                {
                    foreach (var p in (order["payments"] as JsonArray ?? []).OfType<JsonObject>().Where(p => (bool?)p["advance"] == true))
                        p["refundedBy"] ??= "layaway-cancel";
                    order["status"] = "cancelled";
                }
                order["updatedAt"] = now;
                buckets.Put(Bucket, $"orders/{loc}/{orderId}.json", Encoding.UTF8.GetBytes(order.ToJsonString()));
            }
            feed.Publish(new JsonObject { ["type"] = "order", ["order"] = order.DeepClone() }.ToJsonString());
            return Results.Json(order);
        });
    }
}
