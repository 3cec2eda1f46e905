/*
 * Sends authenticated JSON requests to the staff cloud API. Both public methods go through one
 * send routine, which builds the URL from a base resolved on each call and adds a bearer token
 * when one is available. It turns any non-success status into an HttpRequestException that carries
 * that status. A body that is empty or whitespace comes back as null; any other body is parsed as
 * JSON.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace Garvora.Core.Staff;

/// <summary>
/// JSON-API сотрудников облака ({ApiBase}/…) от имени текущего входа. Ответ не 2xx — <see cref="HttpRequestException"/>
/// с кодом ответа; пустой ответ — null.
/// </summary>
public sealed class StaffApi
{
    private readonly HttpClient _http;
    private readonly Func<CancellationToken, Task<string>> _apiBase;
    private readonly Func<CancellationToken, Task<string?>> _idToken;

    public StaffApi(HttpClient http, Func<CancellationToken, Task<string>> apiBase, Func<CancellationToken, Task<string?>> idToken)
    {
        _http = http;
        _apiBase = apiBase;
        _idToken = idToken;
    }

    public Task<JsonNode?> GetAsync(string path, CancellationToken ct) => SendAsync(HttpMethod.Get, path, null, ct);

    public Task<JsonNode?> PostAsync(string path, JsonNode? body, CancellationToken ct) => SendAsync(HttpMethod.Post, path, body, ct);

    private async Task<JsonNode?> SendAsync(HttpMethod method, string path, JsonNode? body, CancellationToken ct)
    {
        // The base and path are joined with exactly one slash, e.g. "api/v1/" + "/diag/upload"
        // gives "api/v1/diag/upload".
        var url = (await _apiBase(ct)).TrimEnd('/') + "/" + path.TrimStart('/');
        using var request = new HttpRequestMessage(method, url);
        if (body is not null)
        {
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        }
        // When no token is available, the request goes out without an Authorization header.
        if (await _idToken(ct) is { } token)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        using var response = await _http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            // The status code is kept on the exception so callers such as DiagController can tell
            // a cloud refusal (4xx) from a server or network failure.
            throw new HttpRequestException($"{method} {path}: {(int)response.StatusCode}", null, response.StatusCode);
        }
        var text = await response.Content.ReadAsStringAsync(ct);
        return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
    }
}
