/*
 * OpsReceiptHttp sends a JSON POST with a bearer token and an Idempotency-Key header.
 * RpcHttpTransport removes the "rpc:" prefix from a record's route and looks up the URL for that
 * name. It posts the record body through OpsReceiptHttp and turns the HTTP status into a
 * CommandOutcome. Bodies of accepted commands are kept in a concurrent map under their OperationId
 * until TakeResponse removes them.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Garvora.Auth;

namespace Garvora.Sync;

/// <summary>Токен для вызовов облака от имени текущего входа.</summary>
public sealed class SessionReceiptAuth(SessionManager sessions)
{
    /// <summary>
    /// Both the id token and its absence come straight from the session manager; a null here means
    /// no Authorization header is sent.
    /// </summary>
    public Task<string?> TokenAsync(CancellationToken ct) => sessions.CurrentIdTokenAsync(ct);
}

/// <summary>HTTP-канал команд: POST JSON с ключом идемпотентности; без своего токена берёт токен входа.</summary>
public sealed class OpsReceiptHttp(SessionReceiptAuth auth, HttpClient? http = null)
{
    /// <summary>
    /// With this default client, a request that runs past 15 seconds ends in a
    /// TaskCanceledException even though the caller's token is not cancelled; SendAsync reports
    /// that case as Offline.
    /// </summary>
    private readonly HttpClient _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

    public async Task<HttpResponseMessage> PostAsync(string url, string? token, string json, string idempotencyKey, CancellationToken ct)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        // A token passed by the caller wins; only when it is null is the session token requested,
        // and when both are null the request goes out without authorization.
        if ((token ?? await auth.TokenAsync(ct)) is { } bearer)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        }
        // Every resend of the same record carries the same key, which is its OperationId unless a
        // key function was given to the transport.
        request.Headers.Add("Idempotency-Key", idempotencyKey);
        return await _http.SendAsync(request, ct);
    }
}

/// <summary>
/// Транспорт маршрутов "rpc:{имя}": адрес имени даёт <c>urlOf</c> (null — маршрут не обслуживается).
/// 2xx — принято (ответ сохраняется до <see cref="TakeResponse"/>), 401/403 — нужен вход, 409 — конфликт,
/// прочие 4xx — отказ, 5xx и обрыв связи — облако не ответило.
/// </summary>
public sealed class RpcHttpTransport : ICommandTransport
{
    public const string Prefix = "rpc:";
    private readonly Func<string, string?> _urlOf;
    private readonly Func<Task<string?>> _idToken;
    private readonly OpsReceiptHttp _http;
    private readonly Func<CommandRecord, string>? _idempotencyKey;
    private readonly ConcurrentDictionary<string, string> _responses = new();

    public RpcHttpTransport(Func<string, string?> urlOf, Func<Task<string?>> idToken, OpsReceiptHttp http, Func<CommandRecord, string>? idempotencyKey = null)
    {
        _urlOf = urlOf;
        _idToken = idToken;
        _http = http;
        _idempotencyKey = idempotencyKey;
    }

    /// <summary>Ответ облака на принятую команду (один раз).</summary>
    public string? TakeResponse(string operationId) => _responses.TryRemove(operationId, out var r) ? r : null;

    public async Task<CommandOutcome> SendAsync(CommandRecord record, CancellationToken ct)
    {
        // For example "rpc:orders" gives the name "orders"; a route without the prefix is looked
        // up whole.
        var name = record.Route.StartsWith(Prefix, StringComparison.Ordinal) ? record.Route[Prefix.Length..] : record.Route;
        if (_urlOf(name) is not { } url)
        {
            // An unknown name fails at once with no network call, as Rejected rather than Offline,
            // so it does not hold up the queue as a connection failure would.
            return new CommandOutcome(CommandResult.Rejected, null, "маршрут не обслуживается: " + name);
        }
        try
        {
            using var response = await _http.PostAsync(url, await _idToken(), record.Body, _idempotencyKey?.Invoke(record) ?? record.OperationId, ct);
            var text = await response.Content.ReadAsStringAsync(ct);
            var code = (int)response.StatusCode;
            if (response.IsSuccessStatusCode)
            {
                // A resent command that is accepted again overwrites the earlier stored body.
                _responses[record.OperationId] = text;
                return new CommandOutcome(CommandResult.Accepted, text);
            }
            // 408 and 429 are treated like 5xx, as Offline, so the caller may try again; Conflict
            // and the remaining 4xx keep the response body in the outcome.
            return response.StatusCode switch
            {
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => new CommandOutcome(CommandResult.AuthRequired, null, $"{code}"),
                HttpStatusCode.Conflict => new CommandOutcome(CommandResult.Conflict, text, $"{code}"),
                HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests => new CommandOutcome(CommandResult.Offline, null, $"{code}"),
                _ when code >= 500 => new CommandOutcome(CommandResult.Offline, null, $"{code}"),
                _ => new CommandOutcome(CommandResult.Rejected, text, $"{code}"),
            };
        }
        catch (Exception e) when (e is HttpRequestException or IOException || (e is TaskCanceledException && !ct.IsCancellationRequested))
        {
            // Cancellation by the caller's own token is not caught and propagates; network errors
            // and client timeouts become Offline.
            return new CommandOutcome(CommandResult.Offline, null, e.Message);
        }
    }
}
