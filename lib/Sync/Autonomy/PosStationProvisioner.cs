/*
 * Keeps a local copy of bucket objects on disk, in one folder per owner, with a SHA-256 checksum
 * for each object so reads can fall back to it. LocalCopy stores each object under a hashed file
 * name in the owner's folder, with an index.json that maps names to checksum and save time. Every
 * LocalCopy operation takes one process-wide lock. SessionLocalCopy gets the owner from the
 * current login through CacheIdentity and passes calls on to LocalCopy; it does nothing while no
 * owner is bound. WorkingSets rechecks each stored object to report damage, which
 * WorkingSetSummary reduces for the screen.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Sync.Autonomy;

/// <summary>Облако ответило на вызов подготовки станции ошибкой: HTTP-статус и код из ответа.</summary>
public sealed class StationCloudException(int status, string code) : Exception($"{status} {code}")
{
    /// <summary>
    /// Status 0 means no API base was available, and 200 means a successful reply lacked an
    /// expected field. 401 is also raised locally when there is no token. Other values are the HTTP
    /// status the cloud returned.
    /// </summary>
    public int Status { get; } = status;
    public string Code { get; } = code;
}

/// <summary>Чем кончилась загрузка пакета: поставлен ли, его версия или код отказа ("rollback" — не новее).</summary>
public sealed record BundleInstall(bool Installed, long BundleVersion, string Code);

/// <summary>Вызовы облака для станции ({ApiBase}/autonomy/…) от имени вошедшего сотрудника.</summary>
public sealed class PosStationCloudClient(
    HttpClient http,
    Func<ValueTask<string?>> apiBase,
    Func<string> domain,
    Func<Task<string?>> token)
{
    public string Domain => domain();

    public async Task<JsonObject> PostAsync(string path, JsonObject body, CancellationToken ct = default)
    {
        // The base URL and the token are fetched anew on every call, so a changed sign-in applies
        // to the next request. Both checks fail before any request is sent.
        var api = await apiBase().ConfigureAwait(false);
        if (string.IsNullOrEmpty(api)) throw new StationCloudException(0, "no_api_base");
        var idToken = await token().ConfigureAwait(false);
        if (idToken is null) throw new StationCloudException(401, "not_signed_in");
        // Trailing slashes are trimmed first, so a base ending in "/api/" with path "bundle"
        // yields "/api/autonomy/bundle".
        using var req = new HttpRequestMessage(HttpMethod.Post, api.TrimEnd('/') + "/autonomy/" + path)
        {
            Content = JsonContent.Create(body),
        };
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", idToken);
        using var res = await http.SendAsync(req, ct).ConfigureAwait(false);
        var text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        JsonObject? json = null;
        // A body that is empty, is not valid JSON or is not a JSON object leaves json null instead
        // of throwing, so the HTTP status alone decides success.
        try { json = text.Length > 0 ? JsonNode.Parse(text) as JsonObject : null; }
        catch (JsonException) { }
        if (!res.IsSuccessStatusCode)
            throw new StationCloudException((int)res.StatusCode, (string?)json?["error"] ?? "http_" + (int)res.StatusCode);
        // A successful reply with no object body gives an empty object. Callers' field lookups
        // then return null and raise their own StationCloudException.
        return json ?? new JsonObject();
    }
}

/// <summary>Подготовка станции: регистрация ключа устройства, пакет допуска, делегирование.
/// Каждый вызов доказывает владение ключом подписью свежего вызова облака.</summary>
public sealed class PosStationProvisioner(PosStationCloudClient cloud, PosStation station)
{
    private async Task<(string Challenge, string Pop)> ProveAsync()
    {
        // Each proof asks for a fresh challenge, so every provisioning call costs two round trips.
        // A reply without a challenge string fails as status 200 "bad_challenge".
        var challenge = (string?)(await cloud.PostAsync("challenge", new JsonObject()).ConfigureAwait(false))["challenge"]
            ?? throw new StationCloudException(200, "bad_challenge");
        return (challenge, station.Sign(challenge));
    }

    public async Task RegisterAsync(string scope, string domain, string locationId, string installationId, string label)
    {
        var key = station.Keyring.CreateDevice();
        var challenge = (string?)(await cloud.PostAsync("challenge", new JsonObject()).ConfigureAwait(false))["challenge"]
            ?? throw new StationCloudException(200, "bad_challenge");
        // The challenge is signed directly with the new key, not through station.Sign, because
        // this is the key whose JWK is being registered.
        var pop = EcJwk.B64Url(key.SignEs256(System.Text.Encoding.UTF8.GetBytes(challenge)));
        var answer = await cloud.PostAsync("register", new JsonObject
        {
            ["scope"] = scope,
            ["domain"] = domain,
            ["locationId"] = locationId,
            ["installationId"] = installationId,
            ["label"] = label,
            ["jwk"] = JsonSerializer.SerializeToNode(key.Jwk),
            ["challenge"] = challenge,
            ["pop"] = pop,
        }).ConfigureAwait(false);
        // The station is updated only once the cloud returns a deviceId. A missing ownerId is
        // stored as an empty string.
        station.Registered((string?)answer["deviceId"] ?? throw new StationCloudException(200, "device_not_registered"),
            domain, (string?)answer["ownerId"] ?? "", locationId, key.Jwk);
    }

    public async Task<BundleInstall> RefreshBundleAsync()
    {
        // Refresh needs a device id, which comes from a completed registration.
        if (station.DeviceId is not { } device) throw new PosStationException("not_provisioned");
        var (challenge, pop) = await ProveAsync().ConfigureAwait(false);
        var answer = await cloud.PostAsync("bundle", new JsonObject
        {
            ["deviceId"] = device, ["challenge"] = challenge, ["pop"] = pop,
        }).ConfigureAwait(false);
        // Only an explicit true counts as revoked; a null or missing field reads as not revoked.
        var revoked = (bool?)answer["revoked"] == true;
        var bundle = answer["bundle"]?.Deserialize<StationBundle>(StationRecord.Json);
        // On revocation or a missing bundle, Install still runs, with an empty bundle if none
        // arrived. The result carries version 0, and "revoked" takes precedence over "no_bundle".
        if (revoked || bundle is null) { station.Install(bundle ?? new StationBundle(), revoked); return new BundleInstall(false, 0, revoked ? "revoked" : "no_bundle"); }
        // When Install returns false, this is reported as "rollback" along with the offered
        // version.
        return station.Install(bundle, false)
            ? new BundleInstall(true, bundle.Version, "ok")
            : new BundleInstall(false, bundle.Version, "rollback");
    }

    /// <summary>Вошедший сотрудник разрешает этой станции выдавать допуск от его имени.</summary>
    public async Task RegisterDelegationAsync(string personKey)
    {
        if (station.DeviceId is not { } device) throw new PosStationException("not_provisioned");
        var (challenge, pop) = await ProveAsync().ConfigureAwait(false);
        await cloud.PostAsync("delegation", new JsonObject
        {
            ["deviceId"] = device, ["person"] = personKey, ["challenge"] = challenge, ["pop"] = pop,
        }).ConfigureAwait(false);
        // The bundle is refreshed right after the delegation is posted. Its BundleInstall result
        // is discarded, and any refresh failure propagates from this method.
        await RefreshBundleAsync().ConfigureAwait(false);
    }
}
