/*
 * Asks the service named by UrlEnv for the device's country and returns a two-letter upper-case
 * code, or null on any failure.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Garvora.Core.Support;

namespace Garvora.Core.Update;

/// <summary>Страна устройства по сервису из настройки <see cref="UrlEnv"/> (ответ JSON с полем
/// <c>country</c>); без настройки или при сбое — null.</summary>
public static class UpdateGeo
{
    public const string UrlEnv = "GARVORA_GEO_URL";

    public static async Task<string?> CountryAsync(HttpClient http, CancellationToken ct, ICoreLog log)
    {
        // A missing or non-absolute address returns null without any request.
        if (!Uri.TryCreate(Environment.GetEnvironmentVariable(UrlEnv), UriKind.Absolute, out var url))
        {
            return null;
        }

        try
        {
            var answer = await http.GetFromJsonAsync<JsonElement>(url, ct).ConfigureAwait(false);
            // The field must be a string of exactly two characters: "ru" gives "RU", "RUS" gives
            // null. A non-string value throws InvalidOperationException, which is caught below.
            return answer.TryGetProperty("country", out var c) && c.GetString() is { Length: 2 } code
                ? code.ToUpperInvariant()
                : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            log.Warn("update", "страна не определена: " + e.Message);
            return null;
        }
    }
}
