/*
 * Sends order payments and journal records to the cloud API and reads journals back, with every
 * request going through the private SendAsync. On each call SendAsync gets the brand's API base
 * and the current ID token from the SessionManager, adds the token as a Bearer header when there
 * is one, and throws HttpRequestException with method, path and status code on any non-success
 * response. It then parses the response body as JSON. PayAsync turns the returned order into an
 * OrderSummary through OrdersApi.SummaryOf.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Core.Models;

namespace Garvora.Pos.Host;

/// <summary>
/// Оплаты заказа в облаке ({ApiBase}/orders/{id}/payments): каждая оплата записывается на заказ; заказ, оплаченный
/// целиком, облако закрывает (status "paid"). Журналы (долги) — {ApiBase}/rpc/{name}.
/// </summary>
public sealed class OrderPaymentsApi
{
    private readonly SessionManager _sessions;
    private readonly HttpClient _http;

    public OrderPaymentsApi(SessionManager sessions, HttpClient http)
    {
        _sessions = sessions;
        _http = http;
    }

    /// <summary>Записывает оплаты (и чек ККТ) на заказ; ответ — заказ, как он теперь хранится.</summary>
    public async Task<OrderSummary> PayAsync(string locationId, string orderId, JsonArray payments, JsonObject? fiscal, CancellationToken ct)
    {
        var body = new JsonObject { ["locationId"] = locationId, ["payments"] = payments, ["fiscal"] = fiscal };
        var json = await SendAsync(HttpMethod.Post, $"/orders/{Uri.EscapeDataString(orderId)}/payments", body, ct);
        // The response must be a JSON object; a literal null body fails at the null-forgiving
        // dereference.
        return OrdersApi.SummaryOf(json!.AsObject());
    }

    /// <summary>
    /// Each journal entry wraps its record under "body". Entries that are not objects, or whose
    /// body is not an object, are dropped, and a null response gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<JsonObject>> JournalAsync(string name, CancellationToken ct) =>
        ((await SendAsync(HttpMethod.Get, "/rpc/" + name, null, ct))?.AsArray() ?? [])
            .OfType<JsonObject>().Select(r => r["body"] as JsonObject).OfType<JsonObject>().ToList();

    public async Task AppendAsync(string name, JsonObject record, CancellationToken ct) =>
        await SendAsync(HttpMethod.Post, "/rpc/" + name, record, ct);

    private async Task<JsonNode?> SendAsync(HttpMethod method, string path, JsonObject? body, CancellationToken ct)
    {
        var brand = await _sessions.BrandAsync(ct);
        using var request = new HttpRequestMessage(method, brand.ApiBase + path);
        if (body is not null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        if (await _sessions.CurrentIdTokenAsync(ct) is { } token)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var res = await _http.SendAsync(request, ct);
        if (!res.IsSuccessStatusCode)
            throw new HttpRequestException($"{method} {path}: {(int)res.StatusCode}", null, res.StatusCode);
        return JsonNode.Parse(await res.Content.ReadAsStringAsync(ct));
    }
}
