// Stand-in for the Garvora cloud's birthday gift ({ApiBase}/birthday/status|claim|release): a guest's birthday comes
// from the owner's stored users/{owner}/guests.json ({"guests": [{"phone", "name", "birthday": "YYYY-MM-DD"}]}), the
// gift and its window from users/{owner}/birthday.json ({"windowDays", "reward": {"kind": "pct"|"item", "pct",
// "itemId"}}). A gift is claimed once a year (the period) per phone; claims are kept in the RPC store, a release by
// the same redeem ref (or forced by the owner) frees it.
using System.Globalization;
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class BirthdayRoutes
{
    private static readonly object Gate = new();

    public static void Map(WebApplication app, Buckets buckets, Accounts accounts, RpcStore rpc, JsonObject seed)
    {
        var owner = (string?)seed["owner"]?["id"] ?? "";
        JsonNode? Read(string name) =>
            buckets.PathOf("garvora-data", $"users/{owner}/{name}") is { } p && File.Exists(p) ? JsonNode.Parse(File.ReadAllText(p)) : null;
        string Digits(string? s) => string.Concat((s ?? "").Where(char.IsAsciiDigit));

        // The guest's nearest birthday: its year is the period, delta is days since it (negative: still ahead).
        (string Period, int Delta)? Nearest(string phone)
        {
            var guest = (Read("guests.json")?["guests"] as JsonArray)?.OfType<JsonObject>()
                .FirstOrDefault(g => Digits((string?)g["phone"]) == Digits(phone));
            if (!DateOnly.TryParseExact((string?)guest?["birthday"], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var born))
                return null;
            var today = DateOnly.FromDateTime(DateTime.UtcNow);
            return new[] { today.Year - 1, today.Year, today.Year + 1 }
                .Select(y => new DateOnly(y, born.Month, born.Month == 2 && born.Day == 29 && !DateTime.IsLeapYear(y) ? 28 : born.Day))
                .Select(d => (Period: d.Year.ToString(CultureInfo.InvariantCulture), Delta: today.DayNumber - d.DayNumber))
                .MinBy(x => Math.Abs(x.Delta));
        }

        JsonObject? Claim(string phone, string period) =>
            rpc.Read($"birthday-{Digits(phone)}-{period}").LastOrDefault()?["body"] is JsonObject b && (bool?)b["claimed"] == true ? b : null;

        app.MapPost("/api/birthday/status", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is null) return Results.Unauthorized();
            if (await AuthRoutes.Body(req) is not JsonObject body || (string?)body["phone"] is not { Length: > 0 } phone) return Results.BadRequest();
            var settings = Read("birthday.json");
            var window = (int?)settings?["windowDays"] ?? 0;
            if (Nearest(phone) is not { } near || Math.Abs(near.Delta) > window || settings?["reward"] is not JsonObject reward)
                return Results.Json(new JsonObject { ["state"] = "none" });
            var claim = Claim(phone, near.Period);
            return Results.Json(new JsonObject
            {
                ["state"] = claim is null ? "available" : "used",
                ["period"] = near.Period,
                ["delta"] = near.Delta,
                ["reward"] = reward.DeepClone(),
                ["usedAt"] = (string?)claim?["at"],
                ["usedBy"] = (string?)claim?["staff"],
            });
        });

        app.MapPost("/api/birthday/claim", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            if (await AuthRoutes.Body(req) is not JsonObject body || (string?)body["phone"] is not { Length: > 0 } phone
                || (string?)body["redeemRef"] is not { Length: > 0 } redeemRef) return Results.BadRequest();
            if (Nearest(phone) is not { } near) return Results.Json(new JsonObject { ["outcome"] = "none" });
            lock (Gate)
            {
                if (Claim(phone, near.Period) is { } held && (string?)held["redeemRef"] != redeemRef)
                    return Results.Json(new JsonObject { ["outcome"] = "alreadyGiven", ["period"] = near.Period });
                rpc.Append($"birthday-{Digits(phone)}-{near.Period}", new JsonObject
                {
                    ["claimed"] = true, ["redeemRef"] = redeemRef, ["orderId"] = (string?)body["orderId"],
                    ["staff"] = (string?)body["staff"] ?? staff.Name, ["at"] = DateTimeOffset.UtcNow.ToString("O"),
                }, staff);
            }
            return Results.Json(new JsonObject { ["outcome"] = "ok", ["period"] = near.Period });
        });

        app.MapPost("/api/birthday/release", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            if (await AuthRoutes.Body(req) is not JsonObject body || (string?)body["phone"] is not { Length: > 0 } phone
                || (string?)body["period"] is not { Length: > 0 } period) return Results.BadRequest();
            var force = (bool?)body["force"] == true;
            if (force && staff.Role != "owner") return Results.StatusCode(403);
            lock (Gate)
            {
                if (Claim(phone, period) is not { } held) return Results.Json(new JsonObject { ["outcome"] = "ok" });
                if (!force && (string?)held["redeemRef"] != (string?)body["redeemRef"]) return Results.Json(new JsonObject { ["outcome"] = "notYours" });
                rpc.Append($"birthday-{Digits(phone)}-{period}", new JsonObject { ["claimed"] = false }, staff);
            }
            return Results.Json(new JsonObject { ["outcome"] = "ok" });
        });
    }
}
