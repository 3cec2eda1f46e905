// Stand-in for the Garvora cloud's order payments ({ApiBase}/orders/{orderId}/payments): a till records what was
// paid (method, amount, tip, card authorisation) and the fiscal receipt the register gave, on the stored order. Once
// the payments cover the order's total the order is closed (status "paid"); every connected till hears it.
using System.Text;
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class PaymentRoutes
{
    private const string Bucket = "garvora-orders";
    private static readonly object Gate = new();

    public static void Map(WebApplication app, Buckets buckets, Accounts accounts, Feed feed)
    {
        app.MapPost("/api/orders/{orderId}/payments", async (HttpRequest req, string orderId) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            if (await AuthRoutes.Body(req) is not JsonObject body || (string?)body["locationId"] is not { Length: > 0 } loc
                || body["payments"] is not JsonArray payments || payments.Count == 0
                || buckets.PathOf(Bucket, $"orders/{loc}/{orderId}.json") is not { } path)
                return Results.BadRequest();
            JsonObject order;
            lock (Gate)
            {
                if (!File.Exists(path)) return Results.NotFound();
                order = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
                var list = order["payments"] as JsonArray ?? new JsonArray();
                // A payment sent again under the same "opId" (a retried advance) is recorded once: the order answers.
                var known = list.OfType<JsonObject>().Select(p => (string?)p["opId"]).OfType<string>().ToHashSet();
                if (payments.OfType<JsonObject>().All(p => (string?)p["opId"] is { } op && known.Contains(op))) return Results.Json(order);
                // A paid order takes only tips after payment (the whole amount is tip); a cancelled one takes nothing.
                var tipsOnly = payments.OfType<JsonObject>().All(p => (double?)p["amount"] is > 0 and var a && (double?)p["tip"] == a);
                if ((string?)order["status"] is "cancelled" || (string?)order["status"] is "paid" && !tipsOnly) return Results.Conflict();
                order["payments"] = list;
                var now = DateTimeOffset.UtcNow.ToString("O");
                foreach (var p in payments.OfType<JsonObject>())
                {
                    var paid = (JsonObject)p.DeepClone();
                    paid["at"] = now;
                    paid["staff"] = (string?)p["cashierSub"] ?? staff.Id;
                    list.Add(paid);
                }
                if (body["fiscal"] is JsonObject fiscal)
                    (order["fiscalReceipts"] as JsonArray ?? (JsonArray)(order["fiscalReceipts"] = new JsonArray())).Add(fiscal.DeepClone());
                // Tips ride on top of the bill and a cash discount comes off it: the bill part of each payment closes it.
                var paidAmount = list.OfType<JsonObject>().Sum(p => ((double?)p["amount"] ?? 0) - ((double?)p["tip"] ?? 0) + ((double?)p["discount"] ?? 0));
                order["paidAmount"] = Math.Round(paidAmount, 2);
                if (Math.Round(paidAmount, 2) >= ((double?)order["totalAmount"] ?? 0))
                {
                    order["status"] = "paid";
                    order["paidAt"] = now;
                }
                order["updatedAt"] = now;
                buckets.Put(Bucket, $"orders/{loc}/{orderId}.json", Encoding.UTF8.GetBytes(order.ToJsonString()));
            }
            feed.Publish(new JsonObject { ["type"] = "order", ["order"] = order.DeepClone() }.ToJsonString());
            return Results.Json(order);
        });
    }
}
