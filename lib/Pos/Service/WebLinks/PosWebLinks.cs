using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Auth.Storage;
using Garvora.Sync;

namespace Garvora.Pos.Service.WebLinks;

/// <summary>Ссылка точки для кассы (инструкция, сайт поставщика…).</summary>
public sealed record PosWebLink(string Id, string Label, string Url);

/// <summary>Ссылки точки и домены, на которые им можно вести.</summary>
public sealed record PosWebLinkSet(IReadOnlyList<string> Domains, IReadOnlyList<PosWebLink> Links)
{
    public static readonly PosWebLinkSet Empty = new([], []);
}

/// <summary>Почему адрес не годится.</summary>
public enum PosLinkReject
{
    Invalid,
    NotHttps,
    /// <summary>В адресе логин или пароль.</summary>
    UserInfo,
    /// <summary>Домен не из разрешённых.</summary>
    Domain,
}

/// <summary>Правила ссылок: только https, без учётных данных в адресе, домен из списка точки (и его поддомены).</summary>
public static class PosWebLinks
{
    public static string NewId() => Guid.NewGuid().ToString("N")[..10];

    public static PosLinkReject? Reject(string url, IReadOnlyList<string> domains)
    {
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) || uri.Host.Length == 0) return PosLinkReject.Invalid;
        if (uri.Scheme != Uri.UriSchemeHttps) return PosLinkReject.NotHttps;
        if (uri.UserInfo.Length > 0) return PosLinkReject.UserInfo;
        // Домен в списке может быть и в юникоде («пример.рф»), и в punycode.
        string[] hosts = [uri.IdnHost.ToLowerInvariant(), uri.Host.ToLowerInvariant()];
        return domains.Any(d => hosts.Any(h => h == d || h.EndsWith("." + d, StringComparison.Ordinal))) ? null : PosLinkReject.Domain;
    }

    public static bool IsAllowed(string url, IReadOnlyList<string> domains) => Reject(url, domains) is null;

    /// <summary>Домены из поля (по строке, через запятую или пробел): «https://», путь и точка в конце отбрасываются,
    /// повторы — тоже; то, что доменом не выглядит, — в Bad.</summary>
    public static (IReadOnlyList<string> Domains, IReadOnlyList<string> Bad) ParseDomainsInput(string text)
    {
        var ok = new List<string>();
        var bad = new List<string>();
        foreach (var raw in text.Split(['\n', '\r', ',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var d = raw.ToLowerInvariant();
            if (d.Contains("://")) d = d[(d.IndexOf("://", StringComparison.Ordinal) + 3)..];
            d = d.Split('/')[0].TrimEnd('.');
            if (d.StartsWith("*.", StringComparison.Ordinal)) d = d[2..];
            var valid = d.Contains('.') && Uri.CheckHostName(d) == UriHostNameType.Dns;
            if (!valid) bad.Add(raw);
            else if (!ok.Contains(d)) ok.Add(d);
        }
        return (ok, bad);
    }
}

/// <summary>Ссылки точки в бакете данных владельца (users/{owner}/locations/{loc}/web-links.json).</summary>
public sealed class PosWebLinksRepository(IS3Storing storage, SessionManager sessions, Core.Support.ICoreLog? log = null)
{
    private async Task<(string Bucket, string Key)> PlaceAsync(string locationId, CancellationToken ct)
    {
        var owner = await sessions.CurrentOwnerIdAsync(ct) ?? throw new InvalidOperationException("нет входа");
        return ((await sessions.BrandAsync(ct)).DataBucket, $"users/{owner}/locations/{locationId}/web-links.json");
    }

    /// <summary>Ссылки точки; файла нет — пустой набор.</summary>
    public async Task<PosWebLinkSet> ReadAsync(string locationId, CancellationToken ct)
    {
        var (bucket, key) = await PlaceAsync(locationId, ct);
        string json;
        try
        {
            json = await storage.DownloadTextAsync(bucket, key, ct);
        }
        catch (HttpRequestException e) when (StorageErrors.IsNotFound(e))
        {
            return PosWebLinkSet.Empty;
        }
        var o = JsonNode.Parse(json) as JsonObject;
        var domains = (o?["domains"] as JsonArray ?? []).Select(n => (string?)n ?? "").Where(d => d.Length > 0).ToList();
        var links = (o?["links"] as JsonArray ?? []).OfType<JsonObject>()
            .Select(l => new PosWebLink((string?)l["id"] ?? PosWebLinks.NewId(), (string?)l["label"] ?? "", (string?)l["url"] ?? ""))
            .Where(l => l.Url.Length > 0)
            .ToList();
        if (links.Count != (o?["links"] as JsonArray)?.Count) log?.Warn("web-links", $"{key}: пропущены ссылки без адреса");
        return new PosWebLinkSet(domains, links);
    }

    /// <summary>Записывает набор; ссылка без id получает новый.</summary>
    public async Task SaveAsync(string locationId, PosWebLinkSet set, CancellationToken ct)
    {
        var (bucket, key) = await PlaceAsync(locationId, ct);
        var json = new JsonObject
        {
            ["domains"] = new JsonArray(set.Domains.Select(d => (JsonNode)JsonValue.Create(d)).ToArray()),
            ["links"] = new JsonArray(set.Links.Select(l => (JsonNode)new JsonObject
            {
                ["id"] = l.Id.Length > 0 ? l.Id : PosWebLinks.NewId(),
                ["label"] = l.Label,
                ["url"] = l.Url,
            }).ToArray()),
        };
        await storage.PutBytesAsync(bucket, key, System.Text.Encoding.UTF8.GetBytes(json.ToJsonString()), ct);
    }
}
