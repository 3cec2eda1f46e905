// Stand-in for the Garvora cloud's declared cash tips ({ApiBase}/staff/tips): a till declares the cash tips a staff
// member got by hand during the shift; each declaration is kept in the rpc journal "tip-declare". GET answers what
// that person declared today (UTC day) and the total.
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class TipDeclareRoutes
{
    public static void Map(WebApplication app, Accounts accounts, RpcStore rpc)
    {
        // POST {ApiBase}/staff/tips {"sub", "locationId", "amount", "currency"} → the stored declaration.
        app.MapPost("/api/staff/tips", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            if (await AuthRoutes.Body(req) is not JsonObject body || ((double?)body["amount"] ?? 0) <= 0) return Results.BadRequest();
            body["sub"] ??= staff.Id;
            return Results.Json(rpc.Append("tip-declare", body, staff));
        });

        // GET {ApiBase}/staff/tips?sub=st-2 → {"items": [...], "total"} of today's declarations of that person.
        app.MapGet("/api/staff/tips", (HttpRequest req, string? sub) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            var who = string.IsNullOrEmpty(sub) ? staff.Id : sub;
            var today = DateTimeOffset.UtcNow.UtcDateTime.Date;
            var items = rpc.Read("tip-declare")
                .Where(r => (string?)r["body"]?["sub"] == who
                            && DateTimeOffset.TryParse((string?)r["at"], out var at) && at.UtcDateTime.Date == today)
                .ToList();
            return Results.Json(new JsonObject
            {
                ["items"] = new JsonArray(items.Select(r => (JsonNode)r.DeepClone()).ToArray()),
                ["total"] = Math.Round(items.Sum(r => (double?)r["body"]?["amount"] ?? 0), 2),
            });
        });
    }
}
