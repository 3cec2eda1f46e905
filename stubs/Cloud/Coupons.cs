// Stand-in for the Garvora cloud's coupons ({ApiBase}/coupons/redeem, /coupons/release): the owner's coupons are
// the stored users/{owner}/coupons.json ({"coupons": [{"code", "type": "pct"|"amount", "value", "minOrder",
// "validUntil", "maxUses", "active"}]}); each redemption is kept in the RPC store under its ticket, so the same
// ticket redeems a code once and a code runs out after maxUses tickets. A release frees the ticket's redemption.
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class CouponRoutes
{
    private static readonly object Gate = new();

    public static void Map(WebApplication app, Buckets buckets, Accounts accounts, RpcStore rpc, JsonObject seed)
    {
        var owner = (string?)seed["owner"]?["id"] ?? "";

        app.MapPost("/api/coupons/redeem", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            if (await AuthRoutes.Body(req) is not JsonObject body || (string?)body["code"] is not { Length: > 0 } code
                || (string?)body["ticket"] is not { Length: > 0 } ticket)
                return Results.BadRequest();
            var coupon = Find(buckets, owner, code);
            string? refusal = coupon is null ? "unknown"
                : (bool?)coupon["active"] == false ? "inactive"
                : DateTimeOffset.TryParse((string?)coupon["validUntil"], out var until) && until < DateTimeOffset.UtcNow ? "expired"
                : ((double?)body["subtotal"] ?? 0) < ((double?)coupon["minOrder"] ?? 0) ? "minOrder"
                : null;
            if (refusal is not null) return Results.Json(new JsonObject { ["ok"] = false, ["reason"] = refusal });
            lock (Gate)
            {
                var held = Holders(rpc, code);
                if (!held.Contains(ticket))
                {
                    if ((int?)coupon!["maxUses"] is { } max && held.Count >= max)
                        return Results.Json(new JsonObject { ["ok"] = false, ["reason"] = "used" });
                    rpc.Append("coupon-" + code, new JsonObject { ["ticket"] = ticket, ["redeemed"] = true }, staff);
                }
            }
            return Results.Json(new JsonObject
            {
                ["ok"] = true,
                ["coupon"] = new JsonObject { ["code"] = code, ["type"] = (string?)coupon!["type"] ?? "pct", ["value"] = (double?)coupon["value"] ?? 0 },
            });
        });

        app.MapPost("/api/coupons/release", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            if (await AuthRoutes.Body(req) is not JsonObject body || (string?)body["code"] is not { Length: > 0 } code
                || (string?)body["ticket"] is not { Length: > 0 } ticket)
                return Results.BadRequest();
            lock (Gate)
                if (Holders(rpc, code).Contains(ticket))
                    rpc.Append("coupon-" + code, new JsonObject { ["ticket"] = ticket, ["redeemed"] = false }, staff);
            return Results.Json(new JsonObject { ["ok"] = true });
        });
    }

    private static JsonObject? Find(Buckets buckets, string owner, string code) =>
        buckets.PathOf("garvora-data", $"users/{owner}/coupons.json") is { } path && File.Exists(path)
            ? (JsonNode.Parse(File.ReadAllText(path))?["coupons"] as JsonArray)?.OfType<JsonObject>()
                .FirstOrDefault(c => string.Equals((string?)c["code"], code, StringComparison.OrdinalIgnoreCase))
            : null;

    /// <summary>Tickets that hold a redemption of the code now.</summary>
    private static HashSet<string> Holders(RpcStore rpc, string code)
    {
        var held = new HashSet<string>();
        foreach (var r in rpc.Read("coupon-" + code))
        {
            var t = (string?)r["body"]?["ticket"] ?? "";
            if ((bool?)r["body"]?["redeemed"] == true) held.Add(t); else held.Remove(t);
        }
        return held;
    }
}
