// Part of the bridge stand-in: the card terminal's holds (pre-authorisation) for a hotel bar tab. A hold is placed
// with the till's operation id (the same id asked again answers the same hold, so an interrupted placement can be
// resumed), declined by the same rules as a charge, and kept in preauth.json in the data dir until released or captured (captured for no more than it holds).
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Garvora.BridgeStandIn;

public sealed partial class BridgeStandIn
{
    private void MapPreauth(WebApplication app)
    {
        app.MapGet("/card/preauth", () => Results.Json(new { supported = !_o.DeclineAll }));
        app.MapPost("/card/preauth", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject;
            var opId = (string?)body?["opId"];
            var amount = body?["amount"]?.GetValue<decimal>() ?? 0;
            if (opId is null) return Results.BadRequest();
            lock (_gate)
            {
                var holds = Holds();
                if (holds[opId] is JsonObject known) return Results.Json(known);
                var declined = _o.DeclineAll || amount <= 0 || _o.DeclineOver is { } over && amount >= over;
                if (declined) return Results.Json(new JsonObject { ["held"] = false, ["reason"] = amount <= 0 ? "amount" : "declined" });
                var hold = new JsonObject
                {
                    ["held"] = true, ["opId"] = opId, ["amount"] = amount, ["currency"] = (string?)body!["currency"],
                    ["auth"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(3)), ["brand"] = "VISA",
                    ["last4"] = RandomNumberGenerator.GetInt32(0, 10000).ToString("0000"), ["status"] = "held",
                    ["at"] = DateTimeOffset.UtcNow.ToString("O"),
                };
                holds[opId] = hold;
                SaveHolds(holds);
                return Results.Json(hold);
            }
        });
        app.MapPost("/card/preauth/status", async (HttpRequest request) =>
        {
            var opId = (string?)(await JsonNode.ParseAsync(request.Body))?["opId"];
            lock (_gate)
                return opId is not null && Holds()[opId] is JsonObject known ? Results.Json(known) : Results.Json(new { found = false });
        });
        app.MapPost("/card/preauth/capture", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject;
            var opId = (string?)body?["opId"];
            var amount = body?["amount"]?.GetValue<decimal>() ?? 0;
            lock (_gate)
            {
                var holds = Holds();
                if (opId is null || holds[opId] is not JsonObject hold) return Results.Json(new { captured = false, reason = "unknown hold" });
                if ((string?)hold["status"] != "held") return Results.Json(new { captured = false, reason = "hold " + (string?)hold["status"] });
                if (amount <= 0 || amount > ((decimal?)hold["amount"] ?? 0)) return Results.Json(new { captured = false, reason = "amount" });
                hold["status"] = "captured";
                hold["captured"] = amount;
                SaveHolds(holds);
                return Results.Json(new { captured = true, amount });
            }
        });
        app.MapPost("/card/preauth/release", async (HttpRequest request) =>
        {
            var opId = (string?)(await JsonNode.ParseAsync(request.Body))?["opId"];
            lock (_gate)
            {
                var holds = Holds();
                if (opId is null || holds[opId] is not JsonObject hold) return Results.Json(new { released = false, reason = "unknown hold" });
                hold["status"] = "voided";
                SaveHolds(holds);
                return Results.Json(new { released = true });
            }
        });
    }

    private JsonObject Holds()
    {
        var file = Path.Combine(_o.DataDir, "preauth.json");
        return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))!.AsObject() : new JsonObject();
    }

    private void SaveHolds(JsonObject holds)
    {
        Directory.CreateDirectory(_o.DataDir);
        File.WriteAllText(Path.Combine(_o.DataDir, "preauth.json"), holds.ToJsonString());
    }
}
