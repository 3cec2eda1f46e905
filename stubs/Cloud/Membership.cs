// Stand-in for the Garvora cloud's memberships on the till ({ApiBase}/membership, one POST with an action). Plans are the
// RPC journal "membership-plans" (locationId, id, name, description, priceMinor, validityMonths, unlimited, visits; seed by
// POSTing to /api/rpc/membership-plans, the last record of an id wins); a sale is kept in "memberships" with a new random
// code, valid from today for the plan's months; the same opId issues once.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class MembershipRoutes
{
    private static readonly object Gate = new();

    public static void Map(WebApplication app, Accounts accounts, RpcStore rpc)
    {
        app.MapPost("/api/membership", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            if (await AuthRoutes.Body(req) is not JsonObject body || (string?)body["locationId"] is not { } loc) return Results.BadRequest();
            lock (Gate)
            {
                var plans = rpc.Read("membership-plans").Select(r => r["body"] as JsonObject).OfType<JsonObject>()
                    .Where(p => (string?)p["locationId"] == loc).GroupBy(p => (string?)p["id"] ?? "").Select(g => g.Last()).ToList();
                switch ((string?)body["action"])
                {
                    case "plans":
                        return Results.Json(new JsonObject { ["plans"] = new JsonArray(plans.Select(p => p.DeepClone()).ToArray()) });
                    case "sell":
                    {
                        var op = (string?)body["opId"];
                        var sold = rpc.Read("memberships").Select(r => r["body"] as JsonObject).OfType<JsonObject>()
                            .FirstOrDefault(m => op is not null && (string?)m["opId"] == op);
                        if (sold is null)
                        {
                            if (plans.FirstOrDefault(p => (string?)p["id"] == (string?)body["planId"]) is not { } plan) return Results.NotFound();
                            var price = (long?)body["priceMinor"] ?? -1;
                            if (price < 0 || ((long?)body["cashMinor"] ?? 0) + ((long?)body["cardMinor"] ?? 0) != price) return Results.BadRequest();
                            var code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);
                            sold = new JsonObject
                            {
                                ["code"] = code, ["last4"] = code[^4..], ["planId"] = (string?)plan["id"], ["locationId"] = loc,
                                ["priceMinor"] = price, ["listPriceMinor"] = (long?)plan["priceMinor"], ["customerName"] = (string?)body["customerName"],
                                ["phone"] = (string?)body["phone"], ["cashMinor"] = (long?)body["cashMinor"], ["cardMinor"] = (long?)body["cardMinor"],
                                ["validUntil"] = DateTimeOffset.UtcNow.AddMonths((int?)plan["validityMonths"] ?? 1).ToString("yyyy-MM-dd"),
                                ["visitsLeft"] = (bool?)plan["unlimited"] == true ? null : (int?)plan["visits"], ["opId"] = op,
                            };
                            rpc.Append("memberships", sold, staff);
                        }
                        return Results.Json(sold.DeepClone());
                    }
                    default:
                        return Results.BadRequest();
                }
            }
        });
    }
}
