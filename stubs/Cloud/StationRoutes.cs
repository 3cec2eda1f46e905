// Stand-in for the Garvora cloud's station (offline autonomy) API: a till registers its device key (proving it
// holds the key by signing a fresh challenge), then takes its access bundle — the owner's staff with salted hashes of
// the PINs in force (staff credential changes included), valid for a set time (--bundle-ttl SECONDS, default 7 days).
// Stations, bundles and delegations are kept in the rpc journals "stations", "station-bundles" and
// "station-delegations"; a register marked "retired" is revoked.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class StationRoutes
{
    private const int PinIterations = 10_000;

    public static void Map(WebApplication app, Accounts accounts, RpcStore rpc, JsonObject seed, TimeSpan bundleTtl)
    {
        var challenges = new ConcurrentDictionary<string, DateTimeOffset>();
        IResult Error(int status, string code) => Results.Json(new JsonObject { ["error"] = code }, statusCode: status);

        // Takes a challenge the device signed: it must be one this program gave out, unused, under two minutes old.
        bool Spend(string? challenge) =>
            challenge is not null && challenges.TryRemove(challenge, out var at) && DateTimeOffset.UtcNow - at < TimeSpan.FromMinutes(2);

        JsonObject? Station(string? deviceId) =>
            rpc.Read("stations").Select(r => r["body"]).OfType<JsonObject>().LastOrDefault(b => (string?)b["deviceId"] == deviceId);

        app.MapPost("/api/autonomy/challenge", (HttpRequest req) =>
        {
            if (accounts.Check(req) is null) return Error(401, "not_signed_in");
            var challenge = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            challenges[challenge] = DateTimeOffset.UtcNow;
            return Results.Json(new JsonObject { ["challenge"] = challenge });
        });

        app.MapPost("/api/autonomy/register", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } staff) return Error(401, "not_signed_in");
            if (staff.Role is not ("manager" or "owner")) return Error(403, "station_provision_required");
            var body = (await AuthRoutes.Body(req)).AsObject();
            var challenge = (string?)body["challenge"];
            if (!Spend(challenge)) return Error(400, "challenge_expired");
            if (body["jwk"] is not JsonObject jwk || !Verify(jwk, challenge!, (string?)body["pop"])) return Error(400, "bad_challenge");
            var deviceId = "stn-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
            rpc.Append("stations", new JsonObject
            {
                ["deviceId"] = deviceId,
                ["installationId"] = body["installationId"]?.DeepClone(),
                ["locationId"] = body["locationId"]?.DeepClone(),
                ["label"] = body["label"]?.DeepClone(),
                ["scope"] = body["scope"]?.DeepClone(),
                ["jwk"] = jwk.DeepClone(),
            }, staff);
            return Results.Json(new JsonObject { ["deviceId"] = deviceId, ["ownerId"] = accounts.OwnerId });
        });

        app.MapPost("/api/autonomy/bundle", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } staff) return Error(401, "not_signed_in");
            var body = (await AuthRoutes.Body(req)).AsObject();
            if (Station((string?)body["deviceId"]) is not { } station) return Error(404, "device_not_registered");
            var challenge = (string?)body["challenge"];
            if (!Spend(challenge)) return Error(400, "challenge_expired");
            if (!Verify(station["jwk"]!.AsObject(), challenge!, (string?)body["pop"])) return Error(400, "bad_challenge");
            var retired = rpc.Read("registers").Select(r => r["body"]).OfType<JsonObject>()
                .LastOrDefault(b => (string?)b["register"] == (string?)station["installationId"] && b["state"] is not null);
            if ((string?)retired?["state"] == "retired") return Results.Json(new JsonObject { ["revoked"] = true });
            var delegated = rpc.Read("station-delegations").Select(r => r["body"]).OfType<JsonObject>()
                .Where(b => (string?)b["deviceId"] == (string?)station["deviceId"]).Select(b => (string?)b["person"]).ToHashSet();
            var issued = rpc.Append("station-bundles", new JsonObject { ["deviceId"] = station["deviceId"]!.DeepClone(), ["by"] = staff.Id }, staff);
            var now = DateTimeOffset.UtcNow;
            var people = new JsonArray();
            // PINs in force: the seed's, with the changes made in staff credentials.
            foreach (var (s, pin, _) in StaffCredentialRoutes.Current(accounts, rpc, seed))
            {
                var salt = RandomNumberGenerator.GetBytes(16);
                people.Add(new JsonObject
                {
                    ["id"] = s.Id,
                    ["kind"] = "staff",
                    ["name"] = s.Name,
                    ["pinSalt"] = Convert.ToBase64String(salt),
                    ["pinHash"] = pin.Length == 0 ? null : Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(
                        Encoding.UTF8.GetBytes(pin), salt, PinIterations, HashAlgorithmName.SHA256, 32)),
                    ["pinIterations"] = PinIterations,
                    ["canDelegate"] = s.Role is "manager" or "owner",
                    ["delegationKey"] = delegated.Contains("staff:" + s.Id),
                });
            }
            return Results.Json(new JsonObject
            {
                ["revoked"] = false,
                ["bundle"] = new JsonObject
                {
                    ["version"] = (int)issued["seq"]!,
                    ["exp"] = (now + bundleTtl).ToUnixTimeSeconds(),
                    ["syncUntil"] = (now + bundleTtl + TimeSpan.FromDays(3)).ToUnixTimeSeconds(),
                    ["autonomyDays"] = (int)bundleTtl.TotalDays,
                    ["people"] = people,
                },
            });
        });

        app.MapPost("/api/autonomy/delegation", async (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } staff) return Error(401, "not_signed_in");
            if (staff.Role is not ("manager" or "owner")) return Error(403, "delegation_right_required");
            var body = (await AuthRoutes.Body(req)).AsObject();
            if (Station((string?)body["deviceId"]) is not { } station) return Error(404, "device_not_registered");
            var challenge = (string?)body["challenge"];
            if (!Spend(challenge)) return Error(400, "challenge_expired");
            if (!Verify(station["jwk"]!.AsObject(), challenge!, (string?)body["pop"])) return Error(400, "bad_challenge");
            rpc.Append("station-delegations", new JsonObject { ["deviceId"] = station["deviceId"]!.DeepClone(), ["person"] = body["person"]?.DeepClone() }, staff);
            return Results.Json(new JsonObject { ["ok"] = true });
        });
    }

    /// <summary>ES256 signature (r||s, base64url) of the challenge under the device's public JWK.</summary>
    private static bool Verify(JsonObject jwk, string challenge, string? pop)
    {
        try
        {
            using var ec = ECDsa.Create(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = B64Url((string)jwk["x"]!), Y = B64Url((string)jwk["y"]!) },
            });
            return pop is not null && ec.VerifyData(Encoding.UTF8.GetBytes(challenge), B64Url(pop), HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception e) when (e is CryptographicException or FormatException or InvalidOperationException)
        {
            return false;
        }
    }

    private static byte[] B64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }
}
