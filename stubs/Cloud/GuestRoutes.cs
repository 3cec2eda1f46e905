// Stand-in for the Garvora cloud's guest-facing services at a location: the online payment providers connected to it
// ({ApiBase}/payments/providers, read from the location's "paymentProviders" in the owner's locations.json; no
// provider is called), and the location's call journal ({ApiBase}/callers/…): calls fed in by the phone line
// (POST /callers/calls; a location has a journal when its "callerId" setting is true), the newest calls, who called
// (from the location's stored orders with that phone, else the owner's guest list), the caller's last delivery
// address, and the outcome and missed-call reports the till writes back. No telephone network is reached.
// It also stands in for the address
// service of GARVORA_GEO_URL (point it at {this}/geo/): GET /geo/ answers the owner's first location's country,
// GET /geo/search?q= finds the address in the gazetteer garvora-data/geo/gazetteer.json (every word of the query
// in a place's name) and answers [{lat, lon, display_name}] like a search service; no map service is called.
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class GuestRoutes
{
    public static void Map(WebApplication app, Buckets buckets, Accounts accounts, RpcStore rpc, Feed feed)
    {
        app.MapGet("/api/payments/providers", (HttpRequest req, string locationId) =>
        {
            if (accounts.Check(req) is null) return Results.Unauthorized();
            var providers = Location(buckets, accounts, locationId)?["paymentProviders"]?.DeepClone() as JsonArray ?? [];
            return Results.Json(new JsonObject { ["providers"] = providers });
        });

        app.MapGet("/geo/", () =>
        {
            var path = buckets.PathOf("garvora-data", $"users/{accounts.OwnerId}/locations.json");
            var first = path is not null && File.Exists(path)
                ? (JsonNode.Parse(File.ReadAllText(path))?["locations"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault()
                : null;
            return Results.Json(new JsonObject { ["country"] = (string?)first?["country"] });
        });

        app.MapGet("/geo/search", (string q) =>
        {
            var path = buckets.PathOf("garvora-data", "geo/gazetteer.json");
            var places = path is not null && File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))?["places"] as JsonArray ?? [] : [];
            var words = q.ToLowerInvariant().Split([' ', ',', '.'], StringSplitOptions.RemoveEmptyEntries);
            var hit = words.Length == 0 ? null : places.OfType<JsonObject>()
                .FirstOrDefault(p => words.All(w => ((string?)p["name"] ?? "").ToLowerInvariant().Contains(w)));
            return Results.Json(hit is null ? new JsonArray()
                : new JsonArray(new JsonObject { ["lat"] = hit["lat"]?.DeepClone(), ["lon"] = hit["lon"]?.DeepClone(), ["display_name"] = (string?)hit["name"] }));
        });

        app.MapPost("/api/callers/calls", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            if (await AuthRoutes.Body(req) is not JsonObject body || (string?)body["locationId"] is not { Length: > 0 } loc)
                return Results.BadRequest();
            if (!Journal(buckets, accounts, loc)) return Results.NotFound();
            var seq = rpc.Read("calls-" + loc).Count + 1;
            var call = new JsonObject
            {
                ["requestId"] = $"req-{loc}-{seq}",
                ["callId"] = $"call-{loc}-{seq}",
                ["locationId"] = loc,
                ["phone"] = (string?)body["phone"],
                ["receivedAt"] = DateTimeOffset.UtcNow.ToString("O"),
                ["cancel"] = (bool?)body["cancel"] ?? false,
            };
            rpc.Append("calls-" + loc, call, staff);
            feed.Publish(new JsonObject { ["type"] = "call", ["call"] = call.DeepClone() }.ToJsonString());
            return Results.Json(call);
        });

        app.MapGet("/api/callers/recent", (HttpRequest req, string locationId) =>
        {
            if (accounts.Check(req) is null) return Results.Unauthorized();
            if (!Journal(buckets, accounts, locationId)) return Results.NotFound();
            var calls = rpc.Read("calls-" + locationId).Select(r => r["body"]?.DeepClone()).Reverse().Take(5).ToArray();
            return Results.Json(new JsonObject { ["calls"] = new JsonArray(calls) });
        });

        app.MapGet("/api/callers/identity", (HttpRequest req, string locationId, string phone) =>
        {
            if (accounts.Check(req) is null) return Results.Unauthorized();
            var orders = OrdersOf(buckets, locationId, phone);
            var name = orders.Select(o => (string?)o["customer"]?["name"]).LastOrDefault(n => !string.IsNullOrWhiteSpace(n))
                ?? (string?)Guests(buckets, accounts).FirstOrDefault(g => Digits(phone).Length > 0 && Digits((string?)g["phone"]) == Digits(phone))?["name"];
            return Results.Json(new JsonObject { ["name"] = name, ["totalOrders"] = orders.Count });
        });

        app.MapGet("/api/callers/last-delivery", (HttpRequest req, string locationId, string phone) =>
        {
            if (accounts.Check(req) is null) return Results.Unauthorized();
            var last = OrdersOf(buckets, locationId, phone)
                .LastOrDefault(o => (string?)o["orderType"] == "delivery" && !string.IsNullOrWhiteSpace((string?)o["delivery"]?["address"]));
            return Results.Json(last is null ? new JsonObject()
                : new JsonObject { ["id"] = (string?)last["delivery"]!["addressId"], ["address"] = (string?)last["delivery"]!["address"] });
        });

        app.MapPost("/api/callers/outcome", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            if (await AuthRoutes.Body(req) is not JsonObject body || (string?)body["locationId"] is not { Length: > 0 } loc
                || (string?)body["callId"] is not { Length: > 0 } || (string?)body["orderId"] is not { Length: > 0 })
                return Results.BadRequest();
            return Results.Json(rpc.Append("call-outcomes-" + loc, body, staff));
        });

        app.MapPost("/api/callers/report", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            if (await AuthRoutes.Body(req) is not JsonObject body || (string?)body["callId"] is not { Length: > 0 })
                return Results.BadRequest();
            return Results.Json(rpc.Append("call-reports", body, staff));
        });
    }

    private static bool Journal(Buckets buckets, Accounts accounts, string locationId) =>
        (bool?)Location(buckets, accounts, locationId)?["callerId"] ?? false;

    private static string Digits(string? s) => string.Concat((s ?? "").Where(char.IsDigit));

    /// <summary>The location's stored orders whose customer has this phone, oldest first.</summary>
    private static List<JsonObject> OrdersOf(Buckets buckets, string locationId, string phone) =>
        buckets.List("garvora-orders", $"orders/{locationId}/")
            .Select(e => buckets.PathOf("garvora-orders", (string)e!["key"]!))
            .Where(path => path is not null && File.Exists(path))
            .Select(path => JsonNode.Parse(File.ReadAllText(path!)) as JsonObject)
            .OfType<JsonObject>()
            .Where(o => Digits(phone).Length > 0 && Digits((string?)o["customer"]?["phone"]) == Digits(phone))
            .OrderBy(o => (string?)o["createdAt"] ?? "", StringComparer.Ordinal)
            .ToList();

    /// <summary>The owner's guests (users/{owner}/guests.json: {"guests": [{"phone", "name", …}]}).</summary>
    private static IEnumerable<JsonObject> Guests(Buckets buckets, Accounts accounts) =>
        buckets.PathOf("garvora-data", $"users/{accounts.OwnerId}/guests.json") is { } path && File.Exists(path)
            ? (JsonNode.Parse(File.ReadAllText(path))?["guests"] as JsonArray ?? []).OfType<JsonObject>()
            : [];

    /// <summary>A location's entry in the owner's locations.json.</summary>
    private static JsonObject? Location(Buckets buckets, Accounts accounts, string locationId)
    {
        var path = buckets.PathOf("garvora-data", $"users/{accounts.OwnerId}/locations.json");
        if (path is null || !File.Exists(path)) return null;
        var locations = JsonNode.Parse(File.ReadAllText(path))?["locations"] as JsonArray ?? [];
        return locations.OfType<JsonObject>().FirstOrDefault(l => (string?)l["id"] == locationId);
    }
}
