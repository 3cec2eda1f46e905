// Stand-in for the Garvora cloud's support diagnostics: support staff (or the till itself) opens a request for a
// till's diagnostics; the till lists the open requests for itself, declines one or uploads its bundle and gets a
// reference number back. Requests and their marks are kept in the rpc journal "diag-requests", bundles in
// "diag-uploads" (the reference is the upload's number).
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class DiagRoutes
{
    public static void Map(WebApplication app, Accounts accounts, RpcStore rpc)
    {
        // The request's record: its creation with every later mark (declined, answered) over it.
        Dictionary<string, JsonObject> Requests()
        {
            var all = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
            foreach (var body in rpc.Read("diag-requests").Select(r => r["body"]).OfType<JsonObject>())
            {
                var id = (string)body["id"]!;
                if (!all.TryGetValue(id, out var state)) all[id] = state = new JsonObject();
                foreach (var (name, value) in body) state[name] = value?.DeepClone();
            }
            return all;
        }

        // POST {ApiBase}/diag/requests {"device", "self", "note", "wantsBridge", "ttlSeconds"} → {"id"}.
        app.MapPost("/api/diag/requests", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            var body = (await AuthRoutes.Body(req)).AsObject();
            var id = "diag-" + (rpc.Read("diag-requests").Count + 1);
            var self = (bool?)body["self"] == true;
            rpc.Append("diag-requests", new JsonObject
            {
                ["id"] = id,
                ["device"] = body["device"]?.DeepClone(),
                ["operatorName"] = staff.Name,
                ["wantsBridge"] = (bool?)body["wantsBridge"] == true,
                ["note"] = body["note"]?.DeepClone(),
                ["expiresAt"] = DateTimeOffset.UtcNow.AddSeconds((int?)body["ttlSeconds"] ?? 600).ToString("O"),
                // The till's own report is no question to itself.
                ["state"] = self ? "self" : "open",
            }, staff);
            return Results.Json(new JsonObject { ["id"] = id });
        });

        // GET {ApiBase}/diag/requests?device=… → the open, unexpired requests for that till.
        app.MapGet("/api/diag/requests", (HttpRequest req, string? device) =>
        {
            if (accounts.Check(req) is null) return Results.Unauthorized();
            var now = DateTimeOffset.UtcNow;
            return Results.Json(new JsonArray(Requests().Values
                .Where(r => (string?)r["device"] == device && (string?)r["state"] == "open"
                    && DateTimeOffset.Parse((string)r["expiresAt"]!) > now)
                .Select(r => (JsonNode)r.DeepClone()).ToArray()));
        });

        app.MapPost("/api/diag/requests/{id}/decline", async (HttpRequest req, string id) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            if (!Requests().ContainsKey(id)) return Results.NotFound();
            var body = (await AuthRoutes.Body(req)).AsObject();
            rpc.Append("diag-requests", new JsonObject { ["id"] = id, ["state"] = "declined", ["reason"] = body["reason"]?.DeepClone() }, staff);
            return Results.Json(new JsonObject { ["id"] = id, ["state"] = "declined" });
        });

        // POST {ApiBase}/diag/upload {"requestId", "device", "note", "pos", "bridge"} → {"ref"}.
        app.MapPost("/api/diag/upload", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            var body = (await AuthRoutes.Body(req)).AsObject();
            if ((string?)body["requestId"] is { } id && Requests().TryGetValue(id, out var request)
                && (string?)request["state"] is "declined" or "answered")
                return Results.Json(new JsonObject { ["error"] = "request_closed" }, statusCode: 409);
            var stored = rpc.Append("diag-uploads", body, staff);
            var reference = $"SUP-{(int)stored["seq"]!:D6}";
            if ((string?)body["requestId"] is { } rid)
                rpc.Append("diag-requests", new JsonObject { ["id"] = rid, ["state"] = "answered", ["ref"] = reference }, staff);
            return Results.Json(new JsonObject { ["ref"] = reference });
        });
    }
}
