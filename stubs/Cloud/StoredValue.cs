// Stand-in for the Garvora cloud's stored-value sales ({ApiBase}/debt-repay, {ApiBase}/giftcard-sale). Balances are
// counted from the RPC store's journals the pay sheet writes too: "debts-{locationId}" (phone, name, amount ±) and
// "giftcards" (code, cardId, last4, amountMinor ±, expiresAt). A repay over the guest's debt is refused (409); a sold
// certificate gets a new random code; a card is looked up by its code (balance and expiry from the journal) and loaded
// (topped up) only while it is not expired; an unknown number is activated by its first load. The same opId records once.
// No e-mail leaves this machine: a buyer's address is only recorded.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class StoredValueRoutes
{
    private static readonly object Gate = new();

    public static void Map(WebApplication app, Accounts accounts, RpcStore rpc)
    {
        app.MapPost("/api/debt-repay", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            if (await AuthRoutes.Body(req) is not JsonObject body || (string?)body["locationId"] is not { Length: > 0 } loc
                || (string?)body["phone"] is not { Length: > 0 } phone || (double?)body["amount"] is not { } amount)
                return Results.BadRequest();
            var journal = "debts-" + loc;
            lock (Gate)
            {
                var mine = rpc.Read(journal).Select(r => r["body"] as JsonObject).OfType<JsonObject>()
                    .Where(b => (string?)b["phone"] == phone).ToList();
                var balance = Math.Round(mine.Sum(b => (double?)b["amount"] ?? 0), 2);
                var op = (string?)body["opId"];
                if (op is not null && mine.Any(b => (string?)b["opId"] == op))
                    return Results.Json(new JsonObject { ["balance"] = balance });
                if (!(amount > 0) || amount > balance + 0.005)
                    return Results.Json(new JsonObject { ["error"] = "over-balance", ["balance"] = balance }, statusCode: 409);
                rpc.Append(journal, new JsonObject
                {
                    ["phone"] = phone, ["name"] = (string?)body["name"], ["amount"] = -amount,
                    ["method"] = (string?)body["method"], ["opId"] = op, ["repay"] = true,
                }, staff);
                return Results.Json(new JsonObject { ["balance"] = Math.Round(balance - amount, 2) });
            }
        });

        app.MapPost("/api/giftcard-sale", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            if (await AuthRoutes.Body(req) is not JsonObject body || (long?)body["amountMinor"] is not { } minor || minor <= 0)
                return Results.BadRequest();
            lock (Gate)
            {
                var cards = rpc.Read("giftcards").Select(r => r["body"] as JsonObject).OfType<JsonObject>().ToList();
                var op = (string?)body["opId"];
                var sold = cards.FirstOrDefault(c => op is not null && (string?)c["opId"] == op);
                if (sold is null)
                {
                    string code;
                    do code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 16);
                    while (cards.Any(c => (string?)c["code"] == code));
                    var email = (string?)body["email"];
                    sold = new JsonObject
                    {
                        ["code"] = code, ["cardId"] = "gc-" + Guid.NewGuid().ToString("N")[..12], ["last4"] = code[^4..],
                        ["amountMinor"] = minor, ["expiresAt"] = DateTimeOffset.UtcNow.AddYears(1).ToString("O"),
                        ["locationId"] = (string?)body["locationId"], ["method"] = (string?)body["method"], ["opId"] = op,
                        ["email"] = email, ["sale"] = true,
                    };
                    rpc.Append("giftcards", sold, staff);
                }
                return Results.Json(new JsonObject
                {
                    ["code"] = (string?)sold["code"], ["cardId"] = (string?)sold["cardId"], ["amountMinor"] = (long?)sold["amountMinor"],
                    ["emailed"] = !string.IsNullOrEmpty((string?)sold["email"]),
                });
            }
        });

        app.MapPost("/api/giftcard-lookup", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is null) return Results.Unauthorized();
            if (await AuthRoutes.Body(req) is not JsonObject body || (string?)body["code"] is not { Length: > 0 } code) return Results.BadRequest();
            lock (Gate) return Results.Json(Card(rpc, code));
        });

        app.MapPost("/api/giftcard-load", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            if (await AuthRoutes.Body(req) is not JsonObject body || (string?)body["code"] is not { Length: > 0 } code
                || (long?)body["amountMinor"] is not { } minor || minor <= 0)
                return Results.BadRequest();
            lock (Gate)
            {
                var card = Card(rpc, code);
                var op = (string?)body["opId"];
                var records = rpc.Read("giftcards").Select(r => r["body"] as JsonObject).OfType<JsonObject>();
                var duplicate = op is not null && records.Any(r => (string?)r["opId"] == op);
                if (!duplicate)
                {
                    if ((bool?)card["expired"] == true) return Results.Json(new JsonObject { ["error"] = "expired" }, statusCode: 409);
                    rpc.Append("giftcards", new JsonObject
                    {
                        ["code"] = code, ["cardId"] = (string?)card["cardId"] ?? "gc-" + Guid.NewGuid().ToString("N")[..12],
                        ["last4"] = code.Length >= 4 ? code[^4..] : code, ["amountMinor"] = minor,
                        ["expiresAt"] = (string?)card["expiresAt"] ?? DateTimeOffset.UtcNow.AddYears(1).ToString("O"),
                        ["method"] = (string?)body["method"], ["opId"] = op, ["load"] = true, ["locationId"] = (string?)body["locationId"],
                    }, staff);
                }
                var after = Card(rpc, code);
                after["duplicate"] = duplicate;
                return Results.Json(after);
            }
        });
    }

    /// <summary>A card as its journal adds up: found, card id, balance, expiry, expired.</summary>
    private static JsonObject Card(RpcStore rpc, string code)
    {
        var records = rpc.Read("giftcards").Select(r => r["body"] as JsonObject).OfType<JsonObject>().Where(r => (string?)r["code"] == code).ToList();
        var expires = records.Select(r => (string?)r["expiresAt"]).LastOrDefault(e => e is not null);
        return new JsonObject
        {
            ["found"] = records.Count > 0, ["code"] = code, ["cardId"] = records.Select(r => (string?)r["cardId"]).FirstOrDefault(),
            ["balanceMinor"] = records.Sum(r => (long?)r["amountMinor"] ?? 0), ["expiresAt"] = expires,
            ["expired"] = expires is not null && DateTimeOffset.TryParse(expires, out var at) && at < DateTimeOffset.UtcNow,
        };
    }
}
