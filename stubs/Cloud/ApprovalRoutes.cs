// Stand-in for the Garvora cloud's remote approval: a till asks for an administrator's approval instead of a PIN,
// an administrator (a signed-in manager or owner, in their own app) lists the pending asks and approves or
// declines, the till reads the decision. Asks and every mark on them are kept in the rpc journal "approvals";
// an ask left unanswered for five minutes reads as expired.
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class ApprovalRoutes
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);

    public static void Map(WebApplication app, Accounts accounts, RpcStore rpc)
    {
        Dictionary<string, JsonObject> All()
        {
            var all = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
            foreach (var body in rpc.Read("approvals").Select(r => r["body"]).OfType<JsonObject>())
            {
                var id = (string)body["id"]!;
                if (!all.TryGetValue(id, out var state)) all[id] = state = new JsonObject();
                foreach (var (name, value) in body) state[name] = value?.DeepClone();
            }
            foreach (var a in all.Values.Where(a => (string?)a["state"] == "pending" && DateTimeOffset.Parse((string)a["expiresAt"]!) <= DateTimeOffset.UtcNow))
                a["state"] = "expired";
            return all;
        }

        app.MapPost("/api/approvals", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            var body = (await AuthRoutes.Body(req)).AsObject();
            body["id"] = "apr-" + (rpc.Read("approvals").Count + 1);
            body["state"] = "pending";
            body["expiresAt"] = DateTimeOffset.UtcNow.Add(Lifetime).ToString("O");
            rpc.Append("approvals", body, staff);
            return Results.Json(All()[(string)body["id"]!]);
        });

        app.MapGet("/api/approvals", (HttpRequest req, string? state) => accounts.Check(req) is null
            ? Results.Unauthorized()
            : Results.Json(new JsonArray(All().Values.Where(a => state is null || (string?)a["state"] == state).Select(a => (JsonNode)a.DeepClone()).ToArray())));

        app.MapGet("/api/approvals/{id}", (HttpRequest req, string id) => accounts.Check(req) is null
            ? Results.Unauthorized()
            : All().TryGetValue(id, out var a) ? Results.Json(a) : Results.NotFound());

        app.MapPost("/api/approvals/{id}/cancel", (HttpRequest req, string id) => Mark(req, id, null, staff => new JsonObject { ["state"] = "cancelled" }));

        // POST {ApiBase}/approvals/{id}/decide {"decision": "approved" | "declined", "reason"}: managers and owners only.
        app.MapPost("/api/approvals/{id}/decide", async (HttpRequest req, string id) =>
        {
            var body = (await AuthRoutes.Body(req)).AsObject();
            var decision = (string?)body["decision"] == "approved" ? "approved" : "declined";
            return Mark(req, id, "manager", staff => new JsonObject
            {
                ["state"] = decision, ["decidedBySub"] = staff.Id, ["decidedBy"] = staff.Name, ["decidedByRole"] = staff.Role,
                ["reason"] = body["reason"]?.DeepClone(),
            });
        });

        IResult Mark(HttpRequest req, string id, string? right, Func<Staff, JsonObject> mark)
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            if (right is not null && staff.Role is not ("manager" or "owner")) return Results.Json(new JsonObject { ["error"] = "no_rights" }, statusCode: 403);
            if (!All().TryGetValue(id, out var a)) return Results.NotFound();
            if ((string?)a["state"] != "pending") return Results.Json(new JsonObject { ["error"] = "not_pending", ["state"] = a["state"]?.DeepClone() }, statusCode: 409);
            var change = mark(staff);
            change["id"] = id;
            rpc.Append("approvals", change, staff);
            return Results.Json(All()[id]);
        }
    }
}
