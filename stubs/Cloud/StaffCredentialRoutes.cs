// Stand-in for the Garvora cloud's staff credentials: the staff list a till manages and the PIN / badge a manager
// sets for a colleague. Changes are kept in the rpc journal "staff-credentials" over the PINs and badges of
// seed.json; the operator PIN check reads the same current values.
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class StaffCredentialRoutes
{
    /// <summary>Each staff member with the PIN and badge in force: seed values, then every stored change in order.</summary>
    public static IReadOnlyList<(Staff Staff, string Pin, string? Badge)> Current(Accounts accounts, RpcStore rpc, JsonObject seed)
    {
        var badges = seed["staff"]!.AsArray().ToDictionary(s => (string)s!["id"]!, s => (string?)s!["badge"]);
        var pins = accounts.Staff.ToDictionary(s => s.Id, s => s.Pin);
        foreach (var change in rpc.Read("staff-credentials").Select(r => r["body"]).OfType<JsonObject>())
        {
            var target = (string)change["target"]!;
            if (change.ContainsKey("pin")) pins[target] = (string)change["pin"]!;
            if (change.ContainsKey("badge")) badges[target] = (string?)change["badge"];
        }
        return accounts.Staff.Select(s => (s, pins[s.Id], badges.GetValueOrDefault(s.Id))).ToList();
    }

    public static void Map(WebApplication app, Accounts accounts, RpcStore rpc, JsonObject seed)
    {
        app.MapGet("/api/staff/employees", (HttpRequest req) => accounts.Check(req) is null
            ? Results.Unauthorized()
            : Results.Json(new JsonArray(accounts.Staff.Select(s => (JsonNode)new JsonObject { ["sub"] = s.Id, ["name"] = s.Name, ["role"] = s.Role }).ToArray())));

        // POST {ApiBase}/staff/credentials {"actor", "target", "pin" | "badge"}: only a manager or owner, only staff of this
        // owner, a PIN of 4–6 digits no one else has, a badge no one else has (null clears it).
        app.MapPost("/api/staff/credentials", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            var body = (await AuthRoutes.Body(req)).AsObject();
            var now = Current(accounts, rpc, seed);
            if (now.FirstOrDefault(c => c.Staff.Id == (string?)body["actor"]).Staff is not { Role: "manager" or "owner" })
                return Results.Json(new JsonObject { ["error"] = "no_rights" }, statusCode: 403);
            var target = (string?)body["target"];
            if (now.All(c => c.Staff.Id != target)) return Results.Json(new JsonObject { ["error"] = "out_of_scope" }, statusCode: 404);
            var others = now.Where(c => c.Staff.Id != target).ToList();
            var change = new JsonObject { ["target"] = target, ["by"] = body["actor"]!.DeepClone() };
            if (body.ContainsKey("pin"))
            {
                var pin = (string?)body["pin"] ?? "";
                if (pin.Length is < 4 or > 6 || !pin.All(char.IsAsciiDigit)) return Results.Json(new JsonObject { ["error"] = "pin_invalid" }, statusCode: 400);
                if (others.Any(c => c.Pin == pin)) return Results.Json(new JsonObject { ["error"] = "pin_taken" }, statusCode: 409);
                change["pin"] = pin;
            }
            else if (body.ContainsKey("badge"))
            {
                var badge = ((string?)body["badge"])?.Trim();
                if (badge is { Length: 0 }) return Results.Json(new JsonObject { ["error"] = "badge_invalid" }, statusCode: 400);
                if (badge is not null && others.Any(c => c.Badge == badge)) return Results.Json(new JsonObject { ["error"] = "badge_taken" }, statusCode: 409);
                change["badge"] = badge;
            }
            else return Results.BadRequest();
            rpc.Append("staff-credentials", change, staff);
            return Results.Json(new JsonObject { ["ok"] = true });
        });
    }
}
