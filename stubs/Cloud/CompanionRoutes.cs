// Stand-in for the Garvora cloud's station of phones: a till shows a pairing QR, a phone scans it and gets a
// confirmation code, the cashier confirms (or declines) by comparing codes, paired devices are listed and unpaired;
// the till itself may pair to sign a staff member in by PIN; phones record their operations and the till asks
// whether one went through. Every step is kept in the rpc journal "station-{till}" and the state is folded from it.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class CompanionRoutes
{
    private static readonly TimeSpan QrLife = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan TrustLife = TimeSpan.FromDays(30);

    public static void Map(WebApplication app, Accounts accounts, RpcStore rpc, JsonObject seed)
    {
        // Which till showed which QR (a QR lives two minutes, so the map need not outlive the program).
        var tokens = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
        string Journal(string device) => "station-" + device;
        IEnumerable<JsonObject> Events(string device) => rpc.Read(Journal(device)).Select(r => r["body"]).OfType<JsonObject>();

        // The hub as the till sees it: mode, the current QR and its state, pending pairings, devices, the till's own id.
        JsonObject Hub(string device)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            JsonObject? qr = null;
            var pending = new Dictionary<string, JsonObject>();
            var devices = new Dictionary<string, JsonObject>();
            string? self = null;
            var mode = "on";
            foreach (var e in Events(device))
            {
                switch ((string?)e["type"])
                {
                    case "mode": mode = (bool?)e["on"] == false ? "off" : "on"; break;
                    case "qr": qr = new JsonObject { ["app"] = e["app"]?.DeepClone(), ["url"] = e["url"]?.DeepClone(), ["token"] = e["token"]?.DeepClone(), ["expiresAt"] = e["expiresAt"]?.DeepClone(), ["state"] = "open" }; break;
                    case "scan":
                        pending[(string)e["pairId"]!] = new JsonObject { ["pairId"] = e["pairId"]?.DeepClone(), ["name"] = e["name"]?.DeepClone(), ["app"] = e["app"]?.DeepClone(), ["confirmCode"] = e["confirmCode"]?.DeepClone() };
                        if (qr is not null && (string?)qr["token"] == (string?)e["token"]) qr["state"] = "pending_confirmation";
                        break;
                    case "confirm":
                        if (pending.Remove((string)e["pairId"]!, out var p))
                            devices[(string)e["pairId"]!] = new JsonObject { ["deviceId"] = p["pairId"]?.DeepClone(), ["name"] = e["name"]?.DeepClone() ?? p["name"]?.DeepClone(), ["app"] = p["app"]?.DeepClone(), ["trusted"] = true, ["cloudConfirmed"] = true, ["trustUntil"] = (long)e["trustUntil"]!, ["signedIn"] = false };
                        qr = null;
                        break;
                    case "decline": pending.Remove((string)e["pairId"]!); qr = null; break;
                    case "revoke": devices.Remove((string)e["deviceId"]!); if ((string?)e["deviceId"] == self) self = null; break;
                    case "self":
                        self = (string)e["deviceId"]!;
                        devices[self] = new JsonObject { ["deviceId"] = self, ["name"] = e["name"]?.DeepClone(), ["app"] = "pos", ["trusted"] = true, ["cloudConfirmed"] = true, ["trustUntil"] = 0, ["signedIn"] = false };
                        break;
                    case "signin" when devices.TryGetValue((string)e["deviceId"]!, out var d): d["signedIn"] = true; d["actorId"] = e["actorId"]?.DeepClone(); break;
                    case "signout" when devices.TryGetValue((string)e["deviceId"]!, out var d): d["signedIn"] = false; d["actorId"] = null; break;
                }
            }
            if (qr is not null && (long)qr["expiresAt"]! <= now && (string?)qr["state"] == "open") qr = null;
            qr?.Remove("token");
            return new JsonObject
            {
                ["mode"] = mode,
                ["qr"] = qr,
                ["pending"] = new JsonArray(pending.Values.Select(p => (JsonNode)p).ToArray()),
                ["devices"] = new JsonArray(devices.Values.Select(d => (JsonNode)d).ToArray()),
                ["self"] = self,
            };
        }

        IResult Step(HttpRequest req, string device, Func<Staff, JsonObject?> make)
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            var e = make(staff);
            if (e is null) return Results.NotFound();
            if (e.ContainsKey("error")) return Results.Json(e, statusCode: (int)e["status"]!);
            rpc.Append(Journal(device), e, staff);
            return Results.Json(Hub(device));
        }

        app.MapGet("/api/station/{device}/hub", (HttpRequest req, string device) =>
            accounts.Check(req) is null ? Results.Unauthorized() : Results.Json(Hub(device)));

        // An administrator turns phones on or off for the till.
        app.MapPost("/api/station/{device}/mode", async (HttpRequest req, string device) =>
        {
            var body = await AuthRoutes.Body(req);
            return Step(req, device, _ => new JsonObject { ["type"] = "mode", ["on"] = (bool?)body["on"] != false });
        });

        app.MapPost("/api/station/{device}/qr", async (HttpRequest req, string device) =>
        {
            var body = await AuthRoutes.Body(req);
            var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12));
            var appName = (string?)body["app"] == "pos" ? "pos" : "waiter";
            tokens[token] = device;
            return Step(req, device, _ => new JsonObject
            {
                ["type"] = "qr", ["app"] = appName, ["token"] = token,
                ["url"] = $"{req.Scheme}://{req.Host}/api/station/scan?token={token}",
                ["expiresAt"] = DateTimeOffset.UtcNow.Add(QrLife).ToUnixTimeSeconds(),
            });
        });

        // The phone's side: POST {ApiBase}/station/scan?token=… {"name"} → the pairing and the code the phone shows.
        app.MapPost("/api/station/scan", async (HttpRequest req, string token) =>
        {
            var body = await AuthRoutes.Body(req);
            if (!tokens.TryGetValue(token, out var device)) return Results.NotFound();
            var qr = Events(device).LastOrDefault(e => (string?)e["type"] == "qr" && (string?)e["token"] == token);
            if (qr is null) return Results.NotFound();
            if ((long)qr["expiresAt"]! <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return Results.StatusCode(410);
            var scan = new JsonObject
            {
                ["type"] = "scan", ["token"] = token, ["pairId"] = "dev-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6)),
                ["name"] = body["name"]?.DeepClone(), ["app"] = qr["app"]!.DeepClone(),
                ["confirmCode"] = RandomNumberGenerator.GetInt32(0, 10000).ToString("D4"),
            };
            rpc.Append(Journal(device), scan, null);
            return Results.Json(new JsonObject { ["pairId"] = scan["pairId"]!.DeepClone(), ["confirmCode"] = scan["confirmCode"]!.DeepClone() });
        });

        app.MapPost("/api/station/{device}/pending/{pairId}/confirm", async (HttpRequest req, string device, string pairId) =>
        {
            var body = await AuthRoutes.Body(req);
            var pending = Hub(device)["pending"]!.AsArray().OfType<JsonObject>().FirstOrDefault(p => (string?)p["pairId"] == pairId);
            return Step(req, device, _ => pending is null ? null
                : (string?)pending["confirmCode"] != (string?)body["code"] ? new JsonObject { ["error"] = "code_mismatch", ["status"] = 409 }
                : new JsonObject { ["type"] = "confirm", ["pairId"] = pairId, ["name"] = body["name"]?.DeepClone(), ["trustUntil"] = DateTimeOffset.UtcNow.Add(TrustLife).ToUnixTimeSeconds() });
        });

        app.MapPost("/api/station/{device}/pending/{pairId}/decline", (HttpRequest req, string device, string pairId) =>
            Step(req, device, _ => Hub(device)["pending"]!.AsArray().OfType<JsonObject>().Any(p => (string?)p["pairId"] == pairId)
                ? new JsonObject { ["type"] = "decline", ["pairId"] = pairId } : null));

        app.MapPost("/api/station/{device}/devices/{deviceId}/revoke", async (HttpRequest req, string device, string deviceId) =>
        {
            var body = await AuthRoutes.Body(req);
            return Step(req, device, _ => Hub(device)["devices"]!.AsArray().OfType<JsonObject>().Any(d => (string?)d["deviceId"] == deviceId)
                ? new JsonObject { ["type"] = "revoke", ["deviceId"] = deviceId, ["by"] = body["by"]?.DeepClone() } : null);
        });

        app.MapPost("/api/station/{device}/self", async (HttpRequest req, string device) =>
        {
            var body = await AuthRoutes.Body(req);
            return Step(req, device, _ => new JsonObject { ["type"] = "self", ["deviceId"] = "pos-" + device, ["name"] = body["name"]?.DeepClone() });
        });

        // A staff member signs in on a paired device with their PIN (as it stands after managers' changes).
        app.MapPost("/api/station/{device}/companion/signin", async (HttpRequest req, string device) =>
        {
            var body = await AuthRoutes.Body(req);
            var sub = (string?)body["sub"];
            var ok = StaffCredentialRoutes.Current(accounts, rpc, seed).Any(c => c.Staff.Id == sub && c.Pin == (string?)body["pin"]);
            var known = Hub(device)["devices"]!.AsArray().OfType<JsonObject>().Any(d => (string?)d["deviceId"] == (string?)body["deviceId"]);
            return Step(req, device, _ => !known ? null
                : !ok ? new JsonObject { ["error"] = "bad_pin", ["status"] = 403 }
                : new JsonObject { ["type"] = "signin", ["deviceId"] = body["deviceId"]?.DeepClone(), ["actorId"] = sub });
        });

        app.MapPost("/api/station/{device}/companion/signout", async (HttpRequest req, string device) =>
        {
            var body = await AuthRoutes.Body(req);
            return Step(req, device, _ => new JsonObject { ["type"] = "signout", ["deviceId"] = body["deviceId"]?.DeepClone() });
        });

        // Cash requests from phones ("issue" or "collect"), folded from the station journal: created, then approved /
        // rejected by a manager or owner signed in on the till, marked by the phone (dispatched, done, unknown), or
        // settled by the cashier with a written reason (at most 600 bytes).
        Dictionary<string, JsonObject> Money(string device)
        {
            var all = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
            foreach (var e in Events(device))
            {
                if ((string?)e["type"] == "intent") all[(string)e["intentId"]!] = (JsonObject)e.DeepClone();
                else if ((string?)e["type"] == "intent-mark" && all.TryGetValue((string)e["intentId"]!, out var i))
                    foreach (var (name, value) in e) if (name != "type") i[name] = value?.DeepClone();
            }
            return all;
        }

        bool CanApprove(string? sub) =>
            StaffCredentialRoutes.Current(accounts, rpc, seed).Any(c => c.Staff.Id == sub && c.Staff.Role is "manager" or "owner");

        app.MapPost("/api/station/{device}/money", async (HttpRequest req, string device) =>
        {
            var body = (await AuthRoutes.Body(req)).AsObject();
            var id = "int-" + (Money(device).Count + 1);
            return Step(req, device, staff => new JsonObject
            {
                ["type"] = "intent", ["intentId"] = id, ["kind"] = (string?)body["kind"] == "collect" ? "collect" : "issue",
                ["amount"] = body["amount"]?.DeepClone(), ["currency"] = body["currency"]?.DeepClone(), ["by"] = staff.Id,
                ["state"] = "awaiting_approval", ["at"] = DateTimeOffset.UtcNow.ToString("O"),
            });
        });

        app.MapGet("/api/station/{device}/money", (HttpRequest req, string device, string? actor) => accounts.Check(req) is null
            ? Results.Unauthorized()
            : Results.Json(new JsonObject
            {
                ["list"] = true,
                ["canApprove"] = CanApprove(actor),
                ["intents"] = new JsonArray(Money(device).Values.Select(i => (JsonNode)i).ToArray()),
            }));

        app.MapGet("/api/station/{device}/money/{intentId}", (HttpRequest req, string device, string intentId) => accounts.Check(req) is null
            ? Results.Unauthorized()
            : Money(device).TryGetValue(intentId, out var i) ? Results.Json(i) : Results.NotFound());

        app.MapPost("/api/station/{device}/money/{intentId}/{action}", async (HttpRequest req, string device, string intentId, string action) =>
        {
            var body = (await AuthRoutes.Body(req)).AsObject();
            if (!Money(device).TryGetValue(intentId, out var intent)) return Results.NotFound();
            var state = (string?)intent["state"];
            var mark = new JsonObject { ["type"] = "intent-mark", ["intentId"] = intentId };
            switch (action)
            {
                case "approve" or "reject":
                    if (!CanApprove((string?)body["actor"])) return Results.Json(new JsonObject { ["error"] = "money_no_right" }, statusCode: 403);
                    if (state != "awaiting_approval") return Results.Json(new JsonObject { ["error"] = "money_state_changed" }, statusCode: 409);
                    mark["state"] = action == "approve" ? "approved" : "rejected";
                    mark["decidedBy"] = body["actor"]?.DeepClone();
                    break;
                case "reconcile":
                    if (!CanApprove((string?)body["actor"])) return Results.Json(new JsonObject { ["error"] = "money_no_right" }, statusCode: 403);
                    if (state != "unknown") return Results.Json(new JsonObject { ["error"] = "money_state_changed" }, statusCode: 409);
                    var evidence = ((string?)body["evidence"] ?? "").Trim();
                    if (evidence.Length == 0 || System.Text.Encoding.UTF8.GetByteCount(evidence) > 600)
                        return Results.Json(new JsonObject { ["error"] = "money_evidence_too_long" }, statusCode: 400);
                    mark["state"] = (string?)body["outcome"] == "issued" ? "done" : "not_issued";
                    mark["evidence"] = evidence;
                    mark["decidedBy"] = body["actor"]?.DeepClone();
                    break;
                // The phone's own marks: the dispatch went out, finished, or its outcome is unknown.
                case "mark":
                    mark["state"] = body["state"]?.DeepClone();
                    mark["reconcile"] = body["reconcile"]?.DeepClone();
                    mark["cashierReason"] = body["cashierReason"]?.DeepClone();
                    break;
                default:
                    return Results.NotFound();
            }
            return Step(req, device, _ => mark);
        });

        // Handing the till to a phone: which sign-in the phone may get. With a staff member signed in by PIN on the till
        // the cashier chooses (as the till's device or as that staff member); without one the phone is only paired.
        app.MapPost("/api/station/{device}/handoff/plan", async (HttpRequest req, string device) =>
        {
            if (accounts.Check(req) is null) return Results.Unauthorized();
            var body = await AuthRoutes.Body(req);
            var op = (string?)body["operator"];
            var known = op is not null && accounts.Staff.Any(s => s.Id == op);
            return Results.Json(new JsonObject
            {
                ["decision"] = new JsonObject { ["action"] = known ? "ask_cashier" : "pair", ["reason"] = known ? null : "no_operator" },
                ["card"] = new JsonObject { ["deviceAllowed"] = true, ["selfOk"] = known },
            });
        });

        app.MapPost("/api/station/{device}/handoff/login", async (HttpRequest req, string device) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            var body = await AuthRoutes.Body(req);
            var pairId = (string?)body["pairId"];
            var choice = (string?)body["choice"];
            var op = (string?)body["operator"];
            if (Hub(device)["devices"]!.AsArray().OfType<JsonObject>().All(d => (string?)d["deviceId"] != pairId)) return Results.NotFound();
            if (choice == "self" && (op is null || accounts.Staff.All(s => s.Id != op)))
                return Results.Json(new JsonObject { ["error"] = "no_operator" }, statusCode: 409);
            if (choice is not ("self" or "device")) return Results.Json(new JsonObject { ["signedIn"] = false });
            rpc.Append(Journal(device), new JsonObject { ["type"] = "signin", ["deviceId"] = pairId, ["actorId"] = choice == "self" ? op : "till:" + device }, staff);
            return Results.Json(new JsonObject { ["signedIn"] = true });
        });

        // Phones record their operations; the till asks whether one went through.
        app.MapPost("/api/station/{device}/ops", async (HttpRequest req, string device) =>
        {
            var body = (await AuthRoutes.Body(req)).AsObject();
            body["type"] = "op";
            return Step(req, device, _ => body);
        });

        app.MapPost("/api/station/{device}/outcome", async (HttpRequest req, string device) =>
        {
            if (accounts.Check(req) is null) return Results.Unauthorized();
            var opId = (string?)(await AuthRoutes.Body(req))["opId"];
            var op = Events(device).LastOrDefault(e => (string?)e["type"] == "op" && (string?)e["opId"] == opId);
            return Results.Json(new JsonObject
            {
                ["opId"] = opId,
                ["state"] = op is null ? "unknown" : (bool?)op["done"] == false ? "not_done" : "done",
            });
        });
    }
}
