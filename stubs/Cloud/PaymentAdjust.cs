// Stand-in for the Garvora cloud's payment-method change on a paid order ({ApiBase}/orders/{id}/payment-adjust) and
// the read of one stored order ({ApiBase}/orders/{id}). A change moves an amount from one payment method to another:
// it is recorded on the order under its opId (the same opId again answers the recorded change) and refused when the
// order is not paid or the method does not hold that much.
using System.Text;
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class PaymentAdjustRoutes
{
    private const string Bucket = "garvora-orders";
    private static readonly object Gate = new();

    public static void Map(WebApplication app, Buckets buckets, Accounts accounts, Feed feed)
    {
        app.MapGet("/api/orders/{orderId}", (HttpRequest req, string orderId) =>
        {
            if (accounts.Check(req) is null) return Results.Unauthorized();
            return Find(buckets, orderId) is { } path ? Results.Content(File.ReadAllText(path), "application/json") : Results.NotFound();
        });
        app.MapPost("/api/orders/{orderId}/payment-adjust", async (HttpRequest req, string orderId) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            if (await AuthRoutes.Body(req) is not JsonObject body || (string?)body["opId"] is not { Length: > 0 } opId
                || (string?)body["from"] is not { Length: > 0 } from || (string?)body["to"] is not { Length: > 0 } to
                || (double?)body["amount"] is not (> 0 and double amount) || from == to)
                return Results.BadRequest();
            JsonObject order;
            lock (Gate)
            {
                if (Find(buckets, orderId) is not { } path) return Results.NotFound();
                order = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
                var list = order["paymentAdjustments"] as JsonArray ?? new JsonArray();
                if (list.OfType<JsonObject>().Any(a => (string?)a["opId"] == opId)) return Results.Json(order);
                if ((string?)order["status"] != "paid") return Results.Conflict();
                // What the method holds now: its payments plus what earlier changes moved onto it, minus what they took.
                var holds = (order["payments"] as JsonArray ?? []).OfType<JsonObject>().Where(p => (string?)p["method"] == from).Sum(p => (double?)p["amount"] ?? 0)
                            + list.OfType<JsonObject>().Sum(a => (string?)a["to"] == from ? (double?)a["amount"] ?? 0 : (string?)a["from"] == from ? -((double?)a["amount"] ?? 0) : 0);
                if (Math.Round(amount, 2) > Math.Round(holds, 2)) return Results.Conflict();
                var change = (JsonObject)body.DeepClone();
                change["number"] = list.Count + 1;
                change["staff"] = staff.Id;
                list.Add(change);
                order["paymentAdjustments"] = list;
                order["updatedAt"] = DateTimeOffset.UtcNow.ToString("O");
                var loc = Path.GetFileName(Path.GetDirectoryName(path)!);
                buckets.Put(Bucket, $"orders/{loc}/{orderId}.json", Encoding.UTF8.GetBytes(order.ToJsonString()));
            }
            feed.Publish(new JsonObject { ["type"] = "order", ["order"] = order.DeepClone() }.ToJsonString());
            return Results.Json(order);
        });
    }

    /// <summary>The stored order file under any location (orders/{loc}/{id}.json).</summary>
    private static string? Find(Buckets buckets, string orderId)
    {
        if (buckets.PathOf(Bucket, "orders") is not { } dir || !Directory.Exists(dir) || buckets.PathOf(Bucket, orderId) is null) return null;
        return Directory.EnumerateDirectories(dir).Select(d => Path.Combine(d, orderId + ".json")).FirstOrDefault(File.Exists);
    }
}
