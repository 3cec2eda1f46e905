// Stand-in for the Garvora cloud's orders API ({ApiBase}/orders): a till submits a ticket (a new order, or lines
// added to an open one), the stand-in stores it in the orders bucket (orders/{locationId}/{orderId}.json), gives a
// new order the next number of its location (its source "pos": a till's), answers the stored summary, and tells every connected till over the
// WebSocket feed. GET answers the location's orders as stored, open ones by default. Kitchen commands (fire a
// course, reprint, rush) and messages to the kitchen are kept in the order's document and fed live too.
using System.Text;
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class OrderRoutes
{
    private const string Bucket = "garvora-orders";
    private static readonly object Gate = new();

    public static void Map(WebApplication app, Buckets buckets, Accounts accounts, Feed feed)
    {
        app.MapPost("/api/orders", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            if (await AuthRoutes.Body(req) is not JsonObject ticket || (string?)ticket["locationId"] is not { Length: > 0 } loc
                || buckets.PathOf(Bucket, $"orders/{loc}/x.json") is null)
                return Results.BadRequest();
            JsonObject order;
            JsonArray? toKitchen = null;
            lock (Gate)
            {
                var stored = All(buckets, loc);
                var id = (string?)ticket["orderId"];
                if (id is not null)
                {
                    if (stored.FirstOrDefault(o => (string?)o["orderId"] == id) is not { } open) return Results.NotFound();
                    if ((string?)open["status"] is not "open") return Results.Conflict();
                    order = open;
                    foreach (var line in ticket["lines"]?.AsArray() ?? []) order["lines"]!.AsArray().Add(line?.DeepClone());
                }
                else
                {
                    id = Guid.NewGuid().ToString("N");
                    order = new JsonObject
                    {
                        ["orderId"] = id,
                        ["orderNumber"] = stored.Count + 1,
                        ["locationId"] = loc,
                        ["status"] = "open",
                        ["source"] = "pos",
                        ["createdAt"] = DateTimeOffset.UtcNow.ToString("O"),
                        ["lines"] = ticket["lines"]?.DeepClone() ?? new JsonArray(),
                    };
                }
                foreach (var key in new[] { "orderType", "tableCode", "tableName", "tabName", "guests", "notes", "guestAllergy", "ageCheck", "customer", "stationId", "delivery", "serviceFee" })
                {
                    if (ticket[key] is { } value) order[key] = value.DeepClone();
                }
                // A check discount or coupon the till took off the bill is taken off the order.
                foreach (var key in new[] { "discount", "coupon" }) order[key] = ticket[key]?.DeepClone();
                var lines = order["lines"]!.AsArray().OfType<JsonObject>().ToList();
                order["discountAmount"] = (double?)ticket["discountAmount"] ?? 0;
                order["totalAmount"] = Total(order);
                order["itemIds"] = new JsonArray(lines.Select(l => (JsonNode?)JsonValue.Create((string?)l["itemId"])).ToArray());
                // The waiter is the staff member the till says works the ticket (a PIN cashier), else the signed-in account.
                order["waiterName"] = (string?)ticket["staffName"] ?? staff.Name;
                order["waiterSub"] ??= (string?)ticket["staffSub"] ?? staff.Id;
                order["updatedAt"] = DateTimeOffset.UtcNow.ToString("O");
                if ((bool?)ticket["sendKitchen"] == true)
                {
                    // A parked bill (saved, never sent) goes to the kitchen when it is sent: all its lines the kitchen has not had.
                    toKitchen = order["sentToKitchenAt"] is null
                        ? new JsonArray([.. order["lines"]!.AsArray().Where(l => l?["workflowStatus"] is null).Select(l => l!.DeepClone())])
                        : ticket["lines"] as JsonArray;
                    order["sentToKitchenAt"] = order["updatedAt"]!.DeepClone();
                }
                buckets.Put(Bucket, $"orders/{loc}/{id}.json", Encoding.UTF8.GetBytes(order.ToJsonString()));
            }
            if (toKitchen is not null) KitchenPrintRoutes.Saved(staff.Id, order, toKitchen);
            feed.Publish(new JsonObject { ["type"] = "order", ["order"] = order.DeepClone() }.ToJsonString());
            return Results.Json(order);
        });

        app.MapGet("/api/orders", (HttpRequest req, string locationId, string? status) =>
        {
            if (accounts.Check(req) is null) return Results.Unauthorized();
            if (buckets.PathOf(Bucket, $"orders/{locationId}/x.json") is null) return Results.BadRequest();
            var list = All(buckets, locationId).Where(o => status == "all" || (string?)o["status"] == (status ?? "open"));
            return Results.Json(new JsonArray(list.Select(o => (JsonNode)o).ToArray()));
        });
    }

    /// <summary>The total is what the lines and the check discount come to, as the till counted them (a cancelled line no
    /// longer counts), with the table's service charge (a percentage of that or a sum) and the delivery fee.</summary>
    internal static double Total(JsonObject order)
    {
        var net = order["lines"]!.AsArray().OfType<JsonObject>().Where(l => (string?)l["workflowStatus"] is not ("cancelled" or "rejected"))
            .Sum(l => (double?)l["lineTotal"] ?? 0) - ((double?)order["discountAmount"] ?? 0);
        return Math.Round(net + ServiceFee(order, net) + ((double?)order["delivery"]?["fee"] ?? 0), 2);
    }

    internal static double ServiceFee(JsonObject order, double net) => order["serviceFee"] is not JsonObject fee || net <= 0 ? 0
        : (string?)fee["type"] == "percentage" ? Math.Round(net * ((double?)fee["value"] ?? 0) / 100, 2, MidpointRounding.AwayFromZero) : (double?)fee["value"] ?? 0;

    /// <summary>Reads one stored order, changes it under the lock, stores and announces it.</summary>
    private static IResult Change(Buckets buckets, Feed feed, string loc, string id, Func<JsonObject, JsonNode?> change, string type)
    {
        JsonObject order;
        JsonNode? answer;
        lock (Gate)
        {
            if (buckets.PathOf(Bucket, $"orders/{loc}/{id}.json") is not { } path) return Results.BadRequest();
            if (!File.Exists(path)) return Results.NotFound();
            order = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
            try { answer = change(order); }
            catch (InvalidOperationException) { return Results.Conflict(); }
            order["updatedAt"] = DateTimeOffset.UtcNow.ToString("O");
            buckets.Put(Bucket, $"orders/{loc}/{id}.json", Encoding.UTF8.GetBytes(order.ToJsonString()));
        }
        feed.Publish(new JsonObject { ["type"] = type, ["order"] = order.DeepClone() }.ToJsonString());
        return Results.Json(answer ?? order);
    }

    public static void MapKitchen(WebApplication app, Buckets buckets, Accounts accounts, Feed feed)
    {
        app.MapPost("/api/orders/{id}/kitchen", async (HttpRequest req, string id, string locationId) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            if (await AuthRoutes.Body(req) is not JsonObject command) return Results.BadRequest();
            return Change(buckets, feed, locationId, id, order =>
            {
                switch ((string?)command["action"])
                {
                    case "fire":
                        var ids = (command["lineIds"]?.AsArray() ?? []).Select(n => (string?)n).ToHashSet();
                        foreach (var line in order["lines"]!.AsArray().OfType<JsonObject>())
                            if (ids.Contains((string?)line["lineId"])) line["held"] = false;
                        break;
                    case "release":
                        // A reservation's preorder: the guests came, nothing of it waits any longer.
                        foreach (var line in order["lines"]!.AsArray().OfType<JsonObject>()) line["held"] = false;
                        break;
                    case "line":
                        foreach (var line in order["lines"]!.AsArray().OfType<JsonObject>().Where(l => (string?)l["lineId"] == (string?)command["lineId"]))
                        {
                            line["workflowStatus"] = (string?)command["to"];
                            if ((string?)command["to"] == "cancelled")
                            {
                                line["voidReason"] = (string?)command["reason"];
                                line["voidDisposition"] = (string?)command["disposition"];
                                line["voidApprovedBy"] = (string?)command["approvedBy"];
                            }
                        }
                        // A cancelled line no longer counts in the total.
                        goto case "total";
                    case "lineDiscount":
                        foreach (var line in order["lines"]!.AsArray().OfType<JsonObject>().Where(l => (string?)l["lineId"] == (string?)command["lineId"]))
                        {
                            // The till sends the discount; the line total is what is left of price × quantity.
                            line["discount"] = command["discount"]?.DeepClone();
                            var gross = Math.Round(((double?)line["itemPrice"] ?? 0) * ((double?)line["quantity"] ?? 0), 2);
                            var d = command["discount"] as JsonObject;
                            var value = (double?)d?["value"] ?? 0;
                            var off = d is null ? 0 : (string?)d["type"] switch
                            {
                                "amount" => Math.Clamp(value, 0, gross),
                                "pct" => Math.Round(gross * Math.Clamp(value, 0, 100) / 100, 2),
                                _ => gross,
                            };
                            line["lineTotal"] = Math.Round(gross - off, 2);
                        }
                        goto case "total";
                    case "total":
                        // The till sends the order's check discount as the changed line leaves it.
                        if (command["discountAmount"] is { } amount) order["discountAmount"] = amount.DeepClone();
                        order["totalAmount"] = Total(order);
                        break;
                    case "status":
                        // A paid order stays as it is; the rest take the status the till sets (cancel, complete).
                        if ((string?)order["status"] == "paid") throw new InvalidOperationException("paid");
                        order["status"] = (string?)command["status"];
                        order["statusReason"] = (string?)command["reason"];
                        break;
                    case "allergy":
                        order["guestAllergy"] = command["guestAllergy"]?.DeepClone();
                        break;
                    case "rush":
                        order["rush"] = (bool?)command["on"] ?? true;
                        break;
                }
                var log = order["kitchen"] as JsonArray ?? new JsonArray();
                command["at"] = DateTimeOffset.UtcNow.ToString("O");
                command["staff"] = staff.Id;
                log.Add(command.DeepClone());
                order["kitchen"] = log;
                return null;
            }, "kitchen");
        });

        app.MapGet("/api/orders/{id}/messages", (HttpRequest req, string id, string locationId) =>
        {
            if (accounts.Check(req) is null) return Results.Unauthorized();
            if (buckets.PathOf(Bucket, $"orders/{locationId}/{id}.json") is not { } path) return Results.BadRequest();
            return File.Exists(path)
                ? Results.Json(JsonNode.Parse(File.ReadAllText(path))!["messages"] ?? new JsonArray())
                : Results.NotFound();
        });

        app.MapPost("/api/orders/{id}/messages", async (HttpRequest req, string id, string locationId) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            if ((string?)(await AuthRoutes.Body(req))["text"] is not { Length: > 0 } text) return Results.BadRequest();
            return Change(buckets, feed, locationId, id, order =>
            {
                var list = order["messages"] as JsonArray ?? new JsonArray();
                var msg = new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString("N")[..12],
                    ["text"] = text,
                    ["at"] = DateTimeOffset.UtcNow.ToString("O"),
                    ["byName"] = staff.Name,
                };
                list.Add(msg);
                order["messages"] = list;
                return msg.DeepClone();
            }, "kitchen-message");
        });
    }

    private static List<JsonObject> All(Buckets buckets, string locationId) =>
        buckets.List(Bucket, $"orders/{locationId}/")
            .Select(e => buckets.PathOf(Bucket, (string)e!["key"]!)!)
            .Select(path => JsonNode.Parse(File.ReadAllText(path))!.AsObject())
            .OrderBy(o => (int?)o["orderNumber"] ?? 0)
            .ToList();
}
