/*
 * Sends sign-in requests to the cloud address taken from the contour and turns the cloud's answers
 * into results or typed AuthException errors. Every POST goes through PostAsync. It maps network
 * failures and 5xx replies to Network, maps "authorization_pending" to null, and maps any other
 * error code through Map. Token responses from verify, device polling and social exchange go to
 * Sessions.AcceptAsync, which stores them. Sign-out asks the cloud to revoke the refresh token,
 * then clears the local sign-in either way.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Support;

namespace Garvora.Auth;

/// <summary>Код устройства, выданный облаком: пользователь подтверждает его по адресу.</summary>
public sealed record DeviceCodeStart(string DeviceCode, string UserCode, string VerificationUri, int Interval);

/// <summary>Вход кодом с устройства: под кем (<c>device</c>/<c>self</c>) и место запуска, объявленное при подтверждении.</summary>
public sealed record DeviceSignIn(string As, string? LocationId, string? WorkspaceId);

/// <summary>
/// Обращения к службе входа облака: код на e-mail, код устройства, соцвход, обновление и отзыв токенов.
/// Принятые токены передаются сессиям (<see cref="SessionManager"/>), которые их хранят.
/// </summary>
public sealed class AuthGateway
{
    private readonly HttpClient _http;
    private readonly AuthContour _contour;
    private readonly ICoreLog _log;

    internal AuthGateway(HttpClient http, AuthContour contour, ICoreLog log)
    {
        _http = http;
        _contour = contour;
        _log = log;
    }

    /// <summary>
    /// AuthServices sets this right after building both objects; verify, poll, exchange and
    /// sign-out all use it, so it must be set before any of them runs.
    /// </summary>
    internal SessionManager Sessions { get; set; } = null!;

    /// <summary>
    /// This is read on every request, so a missing cloud address shows up as NotConfigured at call
    /// time rather than at construction.
    /// </summary>
    private string Cloud => _contour.Cloud ?? throw new AuthException(AuthError.NotConfigured,
        $"адрес облака не задан ({AuthContour.EnvVar} или {AuthContour.FileName})");

    /// <summary>
    /// A missing or unrecognised error code, including null, becomes Revoked.
    /// </summary>
    private static AuthError Map(string? code) => code switch
    {
        "unknown_account" => AuthError.UnknownAccount,
        "invalid_code" => AuthError.InvalidCode,
        "expired_token" => AuthError.Expired,
        _ => AuthError.Revoked,
    };

    /// <summary>POST с JSON; ответ с ошибкой облака становится <see cref="AuthException"/>, кроме «ещё ждём» (null).</summary>
    private async Task<JsonNode?> PostAsync(string path, JsonObject body, CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            response = await _http.PostAsJsonAsync(Cloud + path, body, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException || (e is TaskCanceledException && !ct.IsCancellationRequested))
        {
            throw new AuthException(AuthError.Network, "облако недоступно", e);
        }

        using (response)
        {
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            JsonNode? json = null;
            try
            {
                // An empty or unparsable body leaves json null. A success reply then returns null,
                // and an error reply falls back to the status code.
                json = text.Length > 0 ? JsonNode.Parse(text) : null;
            }
            catch (JsonException)
            {
            }
            if (response.IsSuccessStatusCode)
            {
                return json;
            }
            var code = (string?)json?["error"];
            // PollDeviceAsync reads this null as "not confirmed yet" and keeps polling.
            if (code == "authorization_pending")
            {
                return null;
            }
            // Server errors count as Network, so CurrentIdTokenAsync keeps the last id-token
            // instead of treating the sign-in as revoked.
            if (response.StatusCode >= HttpStatusCode.InternalServerError)
            {
                throw new AuthException(AuthError.Network, $"облако ответило {(int)response.StatusCode}");
            }
            // For example, a 400 with {"error":"invalid_code"} becomes InvalidCode with message
            // "invalid_code", and a 401 with no body becomes Revoked with message "401".
            throw new AuthException(Map(code), code ?? ((int)response.StatusCode).ToString());
        }
    }

    /// <summary>Просит облако отправить одноразовый код на e-mail сотрудника.</summary>
    public async Task RequestCodeAsync(string email, string platform, CancellationToken ct = default)
        => await PostAsync("/auth/code", new JsonObject { ["email"] = email.Trim(), ["platform"] = platform }, ct);

    /// <summary>Проверяет код; при успехе вход сохранён.</summary>
    public async Task<TokenSet> VerifyCodeAsync(string email, string code, CancellationToken ct = default)
    {
        var json = await PostAsync("/auth/verify", new JsonObject { ["email"] = email.Trim(), ["code"] = code.Trim() }, ct);
        // The success body is assumed to be a token object; a null here would fail inside
        // AcceptAsync.
        return await Sessions.AcceptAsync(json!, ct);
    }

    public async Task<DeviceCodeStart> StartDeviceAsync(string asWho, string platform, CancellationToken ct = default)
    {
        var json = (await PostAsync("/auth/device", new JsonObject { ["as"] = asWho, ["platform"] = platform }, ct))!;
        // If interval is missing, the default is 5 seconds; SignInFlow waits this long before each
        // poll.
        return new DeviceCodeStart((string)json["deviceCode"]!, (string)json["userCode"]!,
            (string)json["verificationUri"]!, (int?)json["interval"] ?? 5);
    }

    /// <summary>Один опрос кода устройства: null, пока код не подтверждён.</summary>
    public async Task<DeviceSignIn?> PollDeviceAsync(DeviceCodeStart start, CancellationToken ct = default)
    {
        if (await PostAsync("/auth/device/token", new JsonObject { ["deviceCode"] = start.DeviceCode }, ct) is not { } json)
        {
            return null;
        }
        await Sessions.AcceptAsync(json, ct);
        // A missing "as" becomes an empty string, and the place ids stay null when the cloud sends
        // no place.
        return new DeviceSignIn((string?)json["as"] ?? "", (string?)json["place"]?["locationId"], (string?)json["place"]?["workspaceId"]);
    }

    /// <summary>Адрес страницы соцвхода; облако вернёт на <paramref name="redirectUri"/> с кодом и state.</summary>
    public string SocialUrl(string redirectUri, string state, string platform)
        => $"{Cloud}/auth/social?redirect_uri={Uri.EscapeDataString(redirectUri)}&state={Uri.EscapeDataString(state)}&platform={platform}";

    public async Task<TokenSet> ExchangeSocialAsync(string code, CancellationToken ct = default)
    {
        var json = await PostAsync("/auth/social/exchange", new JsonObject { ["code"] = code }, ct);
        return await Sessions.AcceptAsync(json!, ct);
    }

    /// <summary>
    /// In SessionManager, any failure here other than Network or NotConfigured marks the sign-in as
    /// revoked and clears the tokens.
    /// </summary>
    internal async Task<JsonNode> RefreshAsync(string refreshToken, CancellationToken ct)
        => (await PostAsync("/auth/refresh", new JsonObject { ["refreshToken"] = refreshToken }, ct))!;

    internal async Task<JsonNode> BrandAsync(CancellationToken ct)
    {
        try
        {
            // A body that is not valid JSON throws JsonException, which is not wrapped into an
            // AuthException.
            return JsonNode.Parse(await _http.GetStringAsync(Cloud + "/brand", ct).ConfigureAwait(false))!;
        }
        catch (Exception e) when (e is HttpRequestException || (e is TaskCanceledException && !ct.IsCancellationRequested))
        {
            throw new AuthException(AuthError.Network, "облако недоступно", e);
        }
    }

    /// <summary>Выход: облако отзывает refresh-токен, касса стирает вход. Без сети вход стирается всё равно.</summary>
    public async Task SignOutAsync(CancellationToken ct = default)
    {
        if (Sessions.Tokens.Current is { } tokens)
        {
            try
            {
                // The revoke reply is ignored; only a failure is logged.
                await PostAsync("/auth/revoke", new JsonObject { ["refreshToken"] = tokens.RefreshToken }, ct);
            }
            catch (AuthException e)
            {
                _log.Warn("auth", "отзыв входа в облаке не удался, вход стёрт только на кассе", e);
            }
        }
        // This runs even when revoking failed or there was no current sign-in, so local tokens and
        // brand are always cleared.
        Sessions.Forget();
        _log.Info("auth", "выход");
    }
}
