// Stand-in for the Garvora cloud's order actions ({ApiBase}/orders/{orderId}/…): accept or reject an online order,
// note a printed pre-bill, move a bill to another table, dismiss a guest's waiter call, and move lines (all or part
// of a quantity) to another open bill or to a new bill on a free table. It changes the stored orders in the orders
// bucket as asked, answers the stored result and tells every till over the feed. A bill left without lines is closed
// ("merged"). A guest's waiter call (POST /api/orders/{orderId}/call {"locationId"}, no staff sign-in, as the guest's
// page sends it) sets the call and its time (waiterCallAt) on the order.
using System.Text;
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class OrderMoveRoutes
{
    private const string Bucket = "garvora-orders";
    private static readonly object Gate = new();

    public static void Map(WebApplication app, Buckets buckets, Accounts accounts, Feed feed)
    {
        app.MapPost("/api/orders/{orderId}/{action}", async (HttpRequest req, string orderId, string action) =>
        {
            if (accounts.Check(req) is null) return Results.Unauthorized();
            if (await AuthRoutes.Body(req) is not JsonObject body || (string?)body["locationId"] is not { Length: > 0 } loc
                || buckets.PathOf(Bucket, $"orders/{loc}/x.json") is null)
                return Results.BadRequest();
            var changed = new List<JsonObject>();
            lock (Gate)
            {
                if (Read(buckets, loc, orderId) is not { } order) return Results.NotFound();
                switch (action)
                {
                    case "status" when (string?)body["status"] is { Length: > 0 } status:
                        order["status"] = status;
                        if (body["reason"] is { } reason) order["cancelReason"] = reason.DeepClone();
                        break;
                    case "transfer" when (string?)body["tableCode"] is { Length: > 0 } table:
                        if ((string?)order["status"] is not ("open" or "new" or "accepted")) return Results.Conflict();
                        order["tableCode"] = table;
                        order["tableName"] = body["tableName"]?.DeepClone();
                        break;
                    case "precheck" when (string?)body["at"] is { Length: > 0 } at:
                        order["precheckAt"] = at;
                        break;
                    case "waiter-call":
                        order["waiterCallActive"] = false;
                        break;
                    case "move-lines":
                        if (MoveLines(buckets, loc, order, body) is not { } target) return Results.Conflict();
                        changed.Add(target);
                        break;
                    default:
                        return Results.BadRequest();
                }
                changed.Insert(0, order);
                foreach (var o in changed)
                {
                    o["updatedAt"] = DateTimeOffset.UtcNow.ToString("O");
                    buckets.Put(Bucket, $"orders/{loc}/{(string)o["orderId"]!}.json", Encoding.UTF8.GetBytes(o.ToJsonString()));
                }
            }
            foreach (var o in changed)
                feed.Publish(new JsonObject { ["type"] = "order", ["order"] = o.DeepClone() }.ToJsonString());
            return Results.Json(new JsonArray(changed.Select(o => (JsonNode)o.DeepClone()).ToArray()));
        });
        app.MapPost("/api/orders/{orderId}/call", async (HttpRequest req, string orderId) =>
        {
            if (await AuthRoutes.Body(req) is not JsonObject body || (string?)body["locationId"] is not { Length: > 0 } loc
                || buckets.PathOf(Bucket, $"orders/{loc}/x.json") is null)
                return Results.BadRequest();
            JsonObject order;
            lock (Gate)
            {
                if (Read(buckets, loc, orderId) is not { } found) return Results.NotFound();
                order = found;
                order["waiterCallActive"] = true;
                order["updatedAt"] = DateTimeOffset.UtcNow.ToString("O");
                order["waiterCallAt"] = order["updatedAt"]!.DeepClone();
                buckets.Put(Bucket, $"orders/{loc}/{orderId}.json", Encoding.UTF8.GetBytes(order.ToJsonString()));
            }
            feed.Publish(new JsonObject { ["type"] = "order", ["order"] = order.DeepClone() }.ToJsonString());
            return Results.Json(order);
        });
    }

    private static JsonObject? Read(Buckets buckets, string loc, string orderId) =>
        buckets.PathOf(Bucket, $"orders/{loc}/{orderId}.json") is { } path && File.Exists(path)
            ? JsonNode.Parse(File.ReadAllText(path))!.AsObject()
            : null;

    /// <summary>
    /// Moves the asked lines (lineId, quantity) from the order into the open order toOrderId, or into a new order on
    /// toTableCode. A whole line moves as it is; part of a quantity splits the line, its total in proportion.
    /// Totals change by what moved. Null: the target is not an open order, or a line or quantity is wrong.
    /// </summary>
    private static JsonObject? MoveLines(Buckets buckets, string loc, JsonObject from, JsonObject body)
    {
        if ((string?)from["status"] is not ("open" or "new" or "accepted")) return null;
        JsonObject target;
        if ((string?)body["toOrderId"] is { Length: > 0 } toId)
        {
            if (toId == (string?)from["orderId"] || Read(buckets, loc, toId) is not { } open
                || (string?)open["status"] is not ("open" or "new" or "accepted")) return null;
            target = open;
        }
        else if ((string?)body["toTableCode"] is { Length: > 0 } table)
        {
            var count = buckets.List(Bucket, $"orders/{loc}/").Count;
            target = new JsonObject
            {
                ["orderId"] = Guid.NewGuid().ToString("N"),
                ["orderNumber"] = count + 1,
                ["locationId"] = loc,
                ["status"] = "open",
                ["source"] = from["source"]?.DeepClone(),
                ["orderType"] = from["orderType"]?.DeepClone(),
                ["tableCode"] = table,
                ["tableName"] = body["toTableName"]?.DeepClone(),
                ["createdAt"] = DateTimeOffset.UtcNow.ToString("O"),
                ["waiterName"] = from["waiterName"]?.DeepClone(),
                ["lines"] = new JsonArray(),
                ["totalAmount"] = 0.0,
            };
        }
        else return null;

        // A line keeps whether the kitchen has had it: where one bill is sent and the other not, the sent bill's lines
        // say so themselves, and the bill stands sent only while the kitchen has had all its lines (else its unsent lines
        // go to the kitchen when it is sent).
        JsonNode? sent = null;
        if ((from["sentToKitchenAt"] is null) != (target["sentToKitchenAt"] is null))
        {
            foreach (var l in new[] { from, target }.Where(o => o["sentToKitchenAt"] is not null).SelectMany(o => o["lines"]!.AsArray().OfType<JsonObject>()))
                l["workflowStatus"] ??= "new";
            sent = (from["sentToKitchenAt"] ?? target["sentToKitchenAt"])!.DeepClone();
            target.Remove("sentToKitchenAt");
        }
        var source = from["lines"]!.AsArray();
        var into = target["lines"]!.AsArray();
        double moved = 0;
        var copies = new Dictionary<string, string>();
        foreach (var ask in body["lines"]?.AsArray().OfType<JsonObject>() ?? [])
        {
            var line = source.OfType<JsonObject>().FirstOrDefault(l => (string?)l["lineId"] == (string?)ask["lineId"]);
            var qty = (double?)ask["quantity"] ?? 0;
            var have = (double?)line?["quantity"] ?? 0;
            if (line is null || qty <= 0 || qty > have + 1e-9) return null;
            var total = (double?)line["lineTotal"] ?? 0;
            var part = Math.Round(total * qty / have, 2);
            moved += part;
            if (qty >= have - 1e-9)
            {
                source.Remove(line);
                into.Add(line);
                continue;
            }
            var copy = line.DeepClone().AsObject();
            // A combo's part («combo:slot») follows its combo's copy, so the bill it lands on still knows it as a part.
            var id = (string)line["lineId"]!;
            var cut = id.IndexOf(':');
            copy["lineId"] = cut > 0 && copies.TryGetValue(id[..cut], out var combo) ? combo + id[cut..] : copies[id] = Guid.NewGuid().ToString("N");
            copy["quantity"] = qty;
            copy["lineTotal"] = part;
            into.Add(copy);
            line["quantity"] = have - qty;
            line["lineTotal"] = Math.Round(total - part, 2);
        }
        from["totalAmount"] = Math.Round(((double?)from["totalAmount"] ?? 0) - moved, 2);
        target["totalAmount"] = Math.Round(((double?)target["totalAmount"] ?? 0) + moved, 2);
        foreach (var o in new[] { from, target })
            o["itemIds"] = new JsonArray(o["lines"]!.AsArray().OfType<JsonObject>().Select(l => (JsonNode?)JsonValue.Create((string?)l["itemId"])).ToArray());
        if (source.Count == 0) from["status"] = "merged";
        if (sent is not null && into.All(l => l?["workflowStatus"] is not null)) target["sentToKitchenAt"] = sent;
        return target;
    }
}
