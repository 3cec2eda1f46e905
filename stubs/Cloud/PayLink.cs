// Stand-in for the Garvora cloud's online bill payment: the order's pay page address ({ApiBase}/orders/{id}/pay-url),
// pay links issued for it ({ApiBase}/orders/{id}/pay-link: issue, status, cancel; kept on the order as "payLinks"),
// and the guest's pay page itself (/pay/{orderId}). No payment provider is called: paying on the page records the
// rest of the bill as an "online" payment taken by the order's waiter, which closes the order. No e-mail or SMS
// leaves the machine.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class PayLinkRoutes
{
    private const string Bucket = "garvora-orders";
    private static readonly object Gate = new();

    public static void Map(WebApplication app, Buckets buckets, Accounts accounts, Feed feed)
    {
        string PageOf(HttpRequest req, string loc, string orderId) =>
            $"{req.Scheme}://{req.Host}/pay/{Uri.EscapeDataString(orderId)}?l={Uri.EscapeDataString(loc)}";

        app.MapGet("/api/orders/{orderId}/pay-url", (HttpRequest req, string orderId, string locationId) =>
        {
            if (accounts.Check(req) is null) return Results.Unauthorized();
            if (Read(buckets, locationId, orderId) is not { } order) return Results.NotFound();
            return (string?)order["status"] is "paid" or "cancelled" ? Results.Conflict()
                : Results.Json(new JsonObject { ["url"] = PageOf(req, locationId, orderId) });
        });
        app.MapGet("/api/orders/{orderId}/pay-link", (HttpRequest req, string orderId, string locationId) =>
        {
            if (accounts.Check(req) is null) return Results.Unauthorized();
            if (Read(buckets, locationId, orderId) is not { } order || (order["payLinks"] as JsonArray)?.LastOrDefault() is not JsonObject link)
                return Results.NotFound();
            return Results.Json(Effective(order, link));
        });
        app.MapPost("/api/orders/{orderId}/pay-link", async (HttpRequest req, string orderId) =>
        {
            if (accounts.Check(req) is null) return Results.Unauthorized();
            if (await AuthRoutes.Body(req) is not JsonObject body || (string?)body["locationId"] is not { Length: > 0 } loc)
                return Results.BadRequest();
            return Change(buckets, feed, loc, orderId, order =>
            {
                var links = order["payLinks"] as JsonArray ?? (JsonArray)(order["payLinks"] = new JsonArray());
                if (links.OfType<JsonObject>().FirstOrDefault(l => (string?)l["opId"] == (string?)body["opId"] && body["opId"] is not null) is { } same)
                    return Results.Json(Effective(order, same));
                if ((string?)order["status"] is "paid" or "cancelled") return Results.Conflict();
                if (((double?)order["totalAmount"] ?? 0) - ((double?)order["paidAmount"] ?? 0) <= 0) return Results.UnprocessableEntity();
                foreach (var old in links.OfType<JsonObject>().Where(l => (string?)l["state"] == "active")) old["state"] = "cancelled";
                var link = new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString("N"), ["opId"] = (string?)body["opId"], ["channel"] = (string?)body["channel"] ?? "link",
                    ["contact"] = (string?)body["contact"], ["state"] = "active",
                    ["expiresAt"] = DateTimeOffset.UtcNow.AddHours(24).ToString("O", CultureInfo.InvariantCulture),
                    ["url"] = (string?)body["url"] ?? PageOf(req, loc, orderId),
                };
                links.Add(link);
                return Results.Json(link.DeepClone());
            });
        });
        app.MapPost("/api/orders/{orderId}/pay-link/cancel", async (HttpRequest req, string orderId) =>
        {
            if (accounts.Check(req) is null) return Results.Unauthorized();
            if (await AuthRoutes.Body(req) is not JsonObject body || (string?)body["locationId"] is not { Length: > 0 } loc)
                return Results.BadRequest();
            return Change(buckets, feed, loc, orderId, order =>
            {
                if ((order["payLinks"] as JsonArray)?.OfType<JsonObject>().LastOrDefault(l => (string?)l["state"] == "active") is not { } link)
                    return Results.NotFound();
                link["state"] = "cancelled";
                return Results.Json(link.DeepClone());
            });
        });
        // The guest's pay page: the amount due and a button; paying records the rest as an online payment.
        app.MapGet("/pay/{orderId}", (string orderId, string l) =>
        {
            if (Read(buckets, l, orderId) is not { } order) return Results.NotFound();
            var due = ((double?)order["totalAmount"] ?? 0) - ((double?)order["paidAmount"] ?? 0);
            var paid = (string?)order["status"] == "paid";
            return Results.Content($"<!doctype html><meta charset=utf-8><title>Garvora</title><p>{(paid ? "Оплачено" : "К оплате: " + due.ToString("0.00", CultureInfo.InvariantCulture))}</p>"
                + (paid ? "" : $"<form method=post><button>Оплатить</button></form>"), "text/html; charset=utf-8");
        });
        app.MapPost("/pay/{orderId}", (string orderId, string l) => Change(buckets, feed, l, orderId, order =>
        {
            if ((string?)order["status"] is "paid" or "cancelled") return Results.Conflict();
            var due = Math.Round(((double?)order["totalAmount"] ?? 0) - ((double?)order["paidAmount"] ?? 0), 2);
            var now = DateTimeOffset.UtcNow.ToString("O");
            (order["payments"] as JsonArray ?? (JsonArray)(order["payments"] = new JsonArray()))
                .Add(new JsonObject { ["method"] = "online", ["amount"] = due, ["tip"] = 0, ["at"] = now, ["staff"] = order["waiterSub"]?.DeepClone() });
            order["paidAmount"] = Math.Round(((double?)order["paidAmount"] ?? 0) + due, 2);
            order["status"] = "paid";
            order["paidAt"] = now;
            foreach (var link in (order["payLinks"] as JsonArray ?? []).OfType<JsonObject>().Where(x => (string?)x["state"] == "active"))
                link["state"] = "paid";
            return Results.Content("<!doctype html><meta charset=utf-8><p>Оплачено</p>", "text/html; charset=utf-8");
        }));
    }

    /// <summary>The link as the till sees it: an active link of a paid order is "paid".</summary>
    private static JsonObject Effective(JsonObject order, JsonObject link)
    {
        var copy = (JsonObject)link.DeepClone();
        if ((string?)copy["state"] == "active" && (string?)order["status"] == "paid") copy["state"] = "paid";
        return copy;
    }

    private static JsonObject? Read(Buckets buckets, string loc, string orderId)
        => buckets.PathOf(Bucket, $"orders/{loc}/{orderId}.json") is { } path && File.Exists(path)
            ? JsonNode.Parse(File.ReadAllText(path))!.AsObject() : null;

    /// <summary>Reads, changes and writes the stored order under one lock; the feed hears the new order.</summary>
    private static IResult Change(Buckets buckets, Feed feed, string loc, string orderId, Func<JsonObject, IResult> change)
    {
        JsonObject order;
        IResult result;
        lock (Gate)
        {
            if (Read(buckets, loc, orderId) is not { } stored) return Results.NotFound();
            order = stored;
            result = change(order);
            order["updatedAt"] = DateTimeOffset.UtcNow.ToString("O");
            buckets.Put(Bucket, $"orders/{loc}/{orderId}.json", Encoding.UTF8.GetBytes(order.ToJsonString()));
        }
        feed.Publish(new JsonObject { ["type"] = "order", ["order"] = order.DeepClone() }.ToJsonString());
        return result;
    }
}
