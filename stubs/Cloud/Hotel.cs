// Stand-in for the Garvora cloud's hotel side for the till ({ApiBase}/hotel, one POST with an action). Rooms are the RPC
// journal "hotel-rooms" (locationId, id, name, occupied), folios "hotel-folios" (locationId, id, label, currency, roomId,
// creditLimit); both are seeded by POSTing to /api/rpc/{name}, the last record of an id wins. Charges, payments, holds
// and closings are events in "hotel-ledger"; a folio is answered as its events add up. A settle operation is recorded
// once; a charge on a closed folio or over its credit limit is refused (409). Meal packages are "hotel-meals" (locationId,
// folioId, day — none: every day, meals [{meal, limit}]); covers used are counted from charges that carry a meal choice.
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class HotelRoutes
{
    private const string Ledger = "hotel-ledger";
    private static readonly object Gate = new();

    public static void Map(WebApplication app, Accounts accounts, RpcStore rpc)
    {
        app.MapPost("/api/hotel", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            if (await AuthRoutes.Body(req) is not JsonObject body || (string?)body["locationId"] is not { } loc) return Results.BadRequest();
            lock (Gate)
            {
                var folios = Latest(rpc, "hotel-folios", loc);
                var ledger = rpc.Bodies(Ledger);
                var folioId = (string?)body["folioId"];
                var folio = folios.FirstOrDefault(f => (string?)f["id"] == folioId);
                switch ((string?)body["action"])
                {
                    case "folios":
                        return Results.Json(new JsonObject { ["folios"] = new JsonArray(folios.Select(f => (JsonNode)View(f, ledger)).ToArray()) });
                    case "rooms":
                        return Results.Json(new JsonObject
                        {
                            ["rooms"] = new JsonArray(Latest(rpc, "hotel-rooms", loc).Select(r => (JsonNode)new JsonObject
                                { ["id"] = (string?)r["id"], ["name"] = (string?)r["name"], ["occupied"] = (bool?)r["occupied"] ?? false }).ToArray()),
                        });
                    case "meals":
                    {
                        var day = (string?)body["day"] ?? DateTimeOffset.UtcNow.ToString("yyyy-MM-dd");
                        var packages = new JsonObject();
                        foreach (var p in rpc.Bodies("hotel-meals").Where(m => (string?)m["locationId"] == loc && ((string?)m["day"] ?? day) == day)
                                     .GroupBy(m => (string?)m["folioId"] ?? "").Select(g => g.Last()))
                        {
                            var fid = (string?)p["folioId"] ?? "";
                            packages[fid] = new JsonObject
                            {
                                ["meals"] = new JsonArray((p["meals"]?.AsArray() ?? []).OfType<JsonObject>().Select(m => (JsonNode)new JsonObject
                                {
                                    ["meal"] = (string?)m["meal"], ["limit"] = (int?)m["limit"] ?? 0,
                                    ["used"] = ledger.Where(e => (string?)e["folioId"] == fid && (string?)e["kind"] == "charge"
                                            && (string?)e["meal"]?["meal"] == (string?)m["meal"] && (string?)e["meal"]?["day"] == day)
                                        .Sum(e => (int?)e["meal"]?["covers"] ?? 0),
                                }).ToArray()),
                            };
                        }
                        return Results.Json(new JsonObject { ["day"] = day, ["folios"] = packages });
                    }
                    case "hold" when folio is not null && body["hold"] is JsonObject hold:
                        rpc.Append(Ledger, new JsonObject { ["folioId"] = folioId, ["kind"] = "hold", ["hold"] = hold.DeepClone(), ["by"] = (string?)body["by"] }, staff);
                        return Results.Json(View(folio, rpc.Bodies(Ledger)));
                    case "settle" when folio is not null:
                    {
                        var op = (string?)body["op"];
                        if (ledger.All(e => (string?)e["op"] != op || (string?)e["folioId"] != folioId))
                        {
                            foreach (var p in (body["payments"]?.AsArray() ?? []).OfType<JsonObject>())
                                rpc.Append(Ledger, new JsonObject
                                {
                                    ["folioId"] = folioId, ["kind"] = "payment", ["op"] = op, ["amount"] = (double?)p["amount"] ?? 0,
                                    ["method"] = (string?)p["method"], ["at"] = DateTimeOffset.UtcNow.ToString("O"),
                                }, staff);
                            if ((bool?)body["close"] == true)
                                rpc.Append(Ledger, new JsonObject { ["folioId"] = folioId, ["kind"] = "close", ["op"] = op }, staff);
                        }
                        return Results.Json(View(folio, rpc.Bodies(Ledger)));
                    }
                    case "charge" when folio is not null:
                    {
                        var view = View(folio, ledger);
                        var amount = (double?)body["amount"] ?? 0;
                        var balance = (double?)view["balance"] ?? 0;
                        if ((bool?)view["closed"] == true || (double?)folio["creditLimit"] is { } limit && balance + amount > limit + 0.005)
                            return Results.Conflict(new JsonObject { ["error"] = (bool?)view["closed"] == true ? "closed" : "limit" });
                        rpc.Append(Ledger, new JsonObject
                        {
                            ["folioId"] = folioId, ["kind"] = "charge", ["id"] = "ch_" + Guid.NewGuid().ToString("N")[..10], ["amount"] = amount,
                            ["orderId"] = (string?)body["orderId"], ["note"] = (string?)body["note"], ["at"] = DateTimeOffset.UtcNow.ToString("O"),
                            ["meal"] = body["meal"]?.DeepClone(),
                        }, staff);
                        return Results.Json(View(folio, rpc.Bodies(Ledger)));
                    }
                    default:
                        return folio is null && folioId is not null ? Results.NotFound() : Results.BadRequest();
                }
            }
        });
    }

    private static List<JsonObject> Latest(RpcStore rpc, string name, string loc) =>
        rpc.Bodies(name).Where(b => (string?)b["locationId"] == loc).GroupBy(b => (string?)b["id"] ?? "").Select(g => g.Last()).ToList();

    private static JsonObject View(JsonObject folio, List<JsonObject> ledger)
    {
        var id = (string?)folio["id"];
        var mine = ledger.Where(e => (string?)e["folioId"] == id).ToList();
        JsonArray Of(string kind) => new(mine.Where(e => (string?)e["kind"] == kind).Select(e => e.DeepClone()).ToArray());
        var holds = mine.Where(e => (string?)e["kind"] == "hold").Select(e => e["hold"] as JsonObject).OfType<JsonObject>()
            .GroupBy(h => (string?)h["opId"]).Select(g => g.Last().DeepClone()).ToArray();
        var charged = mine.Where(e => (string?)e["kind"] == "charge").Sum(e => (double?)e["amount"] ?? 0);
        var paid = mine.Where(e => (string?)e["kind"] == "payment").Sum(e => (double?)e["amount"] ?? 0);
        var view = folio.DeepClone().AsObject();
        view["charges"] = Of("charge");
        view["payments"] = Of("payment");
        view["holds"] = new JsonArray(holds);
        view["closed"] = mine.Any(e => (string?)e["kind"] == "close");
        view["balance"] = Math.Round(charged - paid, 2);
        return view;
    }
}
