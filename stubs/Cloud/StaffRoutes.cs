// Stand-in for the Garvora cloud's staff API used by the till's shell: the operator PIN check (the PINs stay in
// the cloud; the till sends the typed PIN or a scanned badge and gets the staff member back; PINs and badges as
// seed.json gives them and as managers changed them, see StaffCredentialRoutes) and the register
// state of each till (active / locked / retired, with who marked it). Answers come from seed.json and what the
// tills stored.
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class StaffRoutes
{
    public static void Map(WebApplication app, Accounts accounts, RpcStore rpc, JsonObject seed)
    {
        // POST {ApiBase}/staff/pin {"pin": "1111"} → the staff member of the same owner with that PIN or badge number.
        app.MapPost("/api/staff/pin", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is null) return Results.Unauthorized();
            var pin = ((string?)(await AuthRoutes.Body(req))["pin"] ?? "").Trim();
            var staff = StaffCredentialRoutes.Current(accounts, rpc, seed).FirstOrDefault(c => pin.Length > 0 && (c.Pin == pin || c.Badge == pin)).Staff;
            return staff is null
                ? Results.NotFound()
                : Results.Json(new JsonObject { ["sub"] = staff.Id, ["name"] = staff.Name, ["role"] = staff.Role });
        });

        // GET/POST {ApiBase}/registers/{id}: the register's record (state active/locked/retired, who marked it and
        // why, its screen size, its version); a POST records a mark in the rpc journal "registers".
        app.MapGet("/api/registers/{id}", (HttpRequest req, string id) =>
            accounts.Check(req) is null ? Results.Unauthorized() : Results.Json(RegisterState(rpc, id)));
        app.MapPost("/api/registers/{id}", async (HttpRequest req, string id) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            var body = (await AuthRoutes.Body(req)).AsObject();
            body["register"] = id;
            body["byName"] = staff.Name;
            body["at"] = DateTimeOffset.UtcNow.ToString("O");
            rpc.Append("registers", body, staff);
            return Results.Json(RegisterState(rpc, id));
        });
    }

    /// <summary>The register's record: every mark stored for it, later fields over earlier ones.</summary>
    private static JsonObject RegisterState(RpcStore rpc, string id)
    {
        var state = new JsonObject { ["register"] = id, ["state"] = "active" };
        foreach (var mark in rpc.Read("registers").Select(r => r["body"]).OfType<JsonObject>().Where(b => (string?)b["register"] == id))
        {
            foreach (var (name, value) in mark) state[name] = value?.DeepClone();
        }
        return state;
    }
}
