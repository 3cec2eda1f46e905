// Stand-in for the Garvora cloud's network stock and reservations ({ApiBase}/stock-reserve, one POST with an action).
// Stock is the RPC journal "stock" (sku, name, unit, locationId, locationName, qty ±; seed it by POSTing to
// /api/rpc/stock); reservations are events in "stock-reservations" (reserve, release, sent, fulfil). Free stock is
// stock minus active reservations at the place the goods are; a reservation over it is refused, a fulfilled one takes
// its quantity off the stock. The same attempt id reserves once.
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class StockReserveRoutes
{
    private const string Stock = "stock";
    private const string Events = "stock-reservations";
    private static readonly object Gate = new();

    public static void Map(WebApplication app, Accounts accounts, RpcStore rpc)
    {
        app.MapPost("/api/stock-reserve", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            if (await AuthRoutes.Body(req) is not JsonObject body) return Results.BadRequest();
            lock (Gate)
            {
                var stock = rpc.Bodies(Stock);
                var active = Active(rpc);
                switch ((string?)body["action"])
                {
                    case "availability":
                    {
                        var sku = (string?)body["sku"] ?? "";
                        var rows = stock.Where(s => (string?)s["sku"] == sku).ToList();
                        return Results.Json(new JsonObject
                        {
                            ["sku"] = sku, ["tracked"] = rows.Count > 0,
                            ["name"] = rows.Select(r => (string?)r["name"]).LastOrDefault(n => n is not null),
                            ["unit"] = rows.Select(r => (string?)r["unit"]).LastOrDefault(n => n is not null),
                            ["locations"] = new JsonArray(rows.GroupBy(r => (string?)r["locationId"] ?? "").Select(g => (JsonNode)new JsonObject
                            {
                                ["locationId"] = g.Key,
                                ["locationName"] = g.Select(r => (string?)r["locationName"]).LastOrDefault(n => n is not null) ?? g.Key,
                                ["qty"] = g.Sum(r => (double?)r["qty"] ?? 0),
                                ["reserved"] = Reserved(active, sku, g.Key),
                            }).ToArray()),
                        });
                    }
                    case "list":
                    {
                        var loc = (string?)body["locationId"] ?? "";
                        var sku = (string?)body["sku"];
                        return Results.Json(new JsonObject
                        {
                            ["reservations"] = new JsonArray(active.Where(r => (sku is null || (string?)r["sku"] == sku)
                                    && ((string?)r["atLocationId"] == loc || (string?)r["fromLocationId"] == loc
                                        || (string?)r["transfer"]?["sourceLocationId"] == loc))
                                .Select(r => r.DeepClone()).ToArray()),
                        });
                    }
                    case "reserve":
                    {
                        var attempt = (string?)body["attemptId"] ?? Guid.NewGuid().ToString("N");
                        if (rpc.Bodies(Events).FirstOrDefault(e => (string?)e["id"] == attempt && (string?)e["event"] == "reserve") is { } again)
                            return Results.Json(new JsonObject { ["reserved"] = true, ["tracked"] = true, ["id"] = (string?)again["id"] });
                        var sku = string.IsNullOrEmpty((string?)body["variantId"]) ? (string?)body["itemId"] ?? "" : body["itemId"] + ":" + body["variantId"];
                        var here = (string?)body["locationId"] ?? "";
                        var source = (string?)body["atLocationId"] ?? here;
                        var rows = stock.Where(s => (string?)s["sku"] == sku && (string?)s["locationId"] == source).ToList();
                        if (!stock.Any(s => (string?)s["sku"] == sku))
                            return Results.Json(new JsonObject { ["reserved"] = false, ["tracked"] = false });
                        var free = rows.Sum(r => (double?)r["qty"] ?? 0) - Reserved(active, sku, source);
                        var qty = (double?)body["qty"] ?? 0;
                        if (!(qty > 0) || qty > free + 1e-9)
                            return Results.Json(new JsonObject { ["reserved"] = false, ["tracked"] = true, ["available"] = Math.Max(0, free) });
                        string Name(string id) => stock.Where(s => (string?)s["locationId"] == id)
                            .Select(s => (string?)s["locationName"]).LastOrDefault(n => n is not null) ?? id;
                        var transfer = (bool?)body["wantTransfer"] == true && source != here;
                        rpc.Append(Events, new JsonObject
                        {
                            ["event"] = "reserve", ["id"] = attempt, ["sku"] = sku, ["itemId"] = (string?)body["itemId"],
                            ["variantId"] = (string?)body["variantId"], ["itemName"] = (string?)body["itemName"], ["qty"] = qty,
                            ["stockLocationId"] = source,
                            ["atLocationId"] = transfer ? here : source, ["atLocationName"] = Name(transfer ? here : source),
                            ["fromLocationId"] = here, ["fromLocationName"] = Name(here),
                            ["customerName"] = (string?)body["customerName"], ["customerPhone"] = (string?)body["customerPhone"],
                            ["until"] = (string?)body["until"], ["note"] = (string?)body["note"], ["requestedBy"] = (string?)body["requestedBy"],
                            ["transfer"] = transfer
                                ? new JsonObject
                                {
                                    ["sourceLocationId"] = source, ["sourceLocationName"] = Name(source),
                                    ["toLocationId"] = here, ["toLocationName"] = Name(here), ["sent"] = false,
                                }
                                : null,
                        }, staff);
                        return Results.Json(new JsonObject { ["reserved"] = true, ["tracked"] = true, ["id"] = attempt, ["available"] = free - qty });
                    }
                    case "release" or "sent" or "fulfil":
                    {
                        var id = (string?)body["id"];
                        if (active.FirstOrDefault(r => (string?)r["id"] == id) is not { } r) return Results.NotFound();
                        rpc.Append(Events, new JsonObject { ["event"] = (string?)body["action"], ["id"] = id }, staff);
                        if ((string?)body["action"] == "fulfil")
                            rpc.Append(Stock, new JsonObject
                            {
                                ["sku"] = (string?)r["sku"], ["locationId"] = (string?)r["stockLocationId"], ["qty"] = -((double?)r["qty"] ?? 0),
                                ["reservationId"] = id,
                            }, staff);
                        return Results.Json(new JsonObject { ["ok"] = true });
                    }
                    default:
                        return Results.BadRequest();
                }
            }
        });
    }

    /// <summary>Reservations still held: reserved and neither released nor fulfilled; a "sent" marks its transfer sent.</summary>
    private static List<JsonObject> Active(RpcStore rpc)
    {
        var held = new List<JsonObject>();
        foreach (var e in rpc.Bodies(Events))
        {
            var id = (string?)e["id"];
            switch ((string?)e["event"])
            {
                case "reserve": held.Add(e); break;
                case "release" or "fulfil": held.RemoveAll(r => (string?)r["id"] == id); break;
                case "sent":
                    if (held.FirstOrDefault(r => (string?)r["id"] == id)?["transfer"] is JsonObject t) t["sent"] = true;
                    break;
            }
        }
        return held;
    }

    private static double Reserved(List<JsonObject> active, string sku, string stockLocation) =>
        active.Where(r => (string?)r["sku"] == sku && (string?)r["stockLocationId"] == stockLocation).Sum(r => (double?)r["qty"] ?? 0);
}
