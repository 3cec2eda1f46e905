/*
 * Reads, writes and lists objects in the brand's storage buckets over HTTP on behalf of the
 * current sign-in. Every public call goes through SendAsync. SendAsync asks the session manager
 * for the brand's storage base and the current ID token on each request, so a new sign-in or brand
 * applies from the next call. Failed responses become HttpRequestException carrying the status
 * code, which StorageErrors checks.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace Garvora.Auth.Storage;

/// <summary>Объект бакета в списке.</summary>
public sealed record StorageObject(string Key, long Size, string ETag);

/// <summary>
/// Хранилище бакетов бренда (<see cref="Garvora.Core.Config.BrandConfig.StorageBase"/>): чтение, запись и список по ключам от имени
/// текущего входа. Ошибка ответа — <see cref="HttpRequestException"/> с кодом (см. <see cref="StorageErrors"/>).
/// </summary>
public sealed partial class CloudStorage
{
    private readonly HttpClient _http;
    private readonly SessionManager _sessions;

    internal CloudStorage(HttpClient http, SessionManager sessions)
    {
        _http = http;
        _sessions = sessions;
    }

    /// <summary>
    /// Each key segment is escaped on its own so '/' stays a path separator: key "loc 1/a.json"
    /// becomes "/loc%201/a.json". Without a token the request goes out with no Authorization
    /// header. On failure the response is disposed before throwing; on success the caller owns the
    /// response and must dispose it.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string bucket, string? key, string? query, HttpContent? content, CancellationToken ct)
    {
        var brand = await _sessions.BrandAsync(ct).ConfigureAwait(false);
        var path = key is null ? "" : "/" + string.Join('/', key.Split('/').Select(Uri.EscapeDataString));
        var request = new HttpRequestMessage(method, $"{brand.StorageBase}/{Uri.EscapeDataString(bucket)}{path}{query}") { Content = content };
        if (await _sessions.CurrentIdTokenAsync(ct).ConfigureAwait(false) is { } token)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            response.Dispose();
            throw new HttpRequestException($"{method} {bucket}/{key}: {(int)response.StatusCode}", null, response.StatusCode);
        }
        return response;
    }

    public async Task<byte[]> GetBytesAsync(string bucket, string key, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, bucket, key, null, null, ct).ConfigureAwait(false);
        return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    public async Task<string> DownloadTextAsync(string bucket, string key, CancellationToken ct = default)
        => Encoding.UTF8.GetString(await GetBytesAsync(bucket, key, ct).ConfigureAwait(false));

    /// <summary>Записывает объект; ответ — ETag записанного.</summary>
    public async Task<string?> PutBytesAsync(string bucket, string key, byte[] bytes, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Put, bucket, key, null, new ByteArrayContent(bytes), ct).ConfigureAwait(false);
        // Quotes are trimmed from the ETag; the result is null when the response has no ETag
        // header.
        return response.Headers.ETag?.Tag.Trim('"');
    }

    public async Task<IReadOnlyList<StorageObject>> ListAsync(string bucket, string prefix, CancellationToken ct = default)
    {
        // A null key means no object path, so the whole bucket is listed, filtered by the escaped
        // prefix query.
        using var response = await SendAsync(HttpMethod.Get, bucket, null, "?prefix=" + Uri.EscapeDataString(prefix), null, ct).ConfigureAwait(false);
        var list = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false))!.AsArray();
        // A missing etag becomes an empty string.
        return list.Select(o => new StorageObject((string)o!["key"]!, (long)o["size"]!, (string?)o["etag"] ?? "")).ToList();
    }
}

public static class StorageErrors
{
    /// <summary>Объекта нет (404).</summary>
    public static bool IsNotFound(Exception e) => e is HttpRequestException { StatusCode: HttpStatusCode.NotFound };
}
