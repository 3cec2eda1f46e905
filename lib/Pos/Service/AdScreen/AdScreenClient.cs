using System.Net;
using System.Text.Json.Nodes;
using Garvora.Core.Staff;

namespace Garvora.Pos.Service.AdScreen;

/// <summary>
/// Рекламные экраны точки в облаке ({ApiBase}/ad-screen/{точка}): чтение состояния и отправка изменений.
/// Отказ облака (4xx) — <see cref="AdOpsOutcome.Rejected"/> с кодом ("forbidden" для 403); сеть и 5xx — исключение.
/// </summary>
public sealed class AdScreenClient(StaffApi api)
{
    public async Task<AdScreenState> LoadAsync(string location, CancellationToken ct) =>
        AdScreenState.Parse(await api.GetAsync(Path(location), ct));

    /// <summary>Отправляет изменения одним пакетом; при отказе состояние остаётся прежним.</summary>
    public async Task<(AdOpsOutcome, AdScreenState)> RunAsync(string location, AdScreenState state, JsonObject[] ops, CancellationToken ct)
    {
        try
        {
            var answer = await api.PostAsync(Path(location) + "/ops", new JsonObject { ["ops"] = new JsonArray([.. ops]) }, ct);
            return (new AdOpsOutcome.Done(), AdScreenState.Parse(answer));
        }
        catch (HttpRequestException e) when (e.StatusCode is { } s && (int)s is >= 400 and < 500)
        {
            return (new AdOpsOutcome.Rejected(CodeOf(s), (int)s), state);
        }
    }

    private static string CodeOf(HttpStatusCode status) => status switch
    {
        HttpStatusCode.Forbidden => "forbidden",
        HttpStatusCode.Unauthorized => "unauthorized",
        HttpStatusCode.Conflict => "conflict",
        HttpStatusCode.NotFound => "not_found",
        _ => "invalid",
    };

    private static string Path(string location) => "ad-screen/" + Uri.EscapeDataString(location);
}

/// <summary>Адрес точки для сайта администратора: владелец и точка одной строкой; без точки — пусто.</summary>
public static class LocationAlias
{
    public static string Of(string owner, string? locationId) =>
        string.IsNullOrEmpty(locationId) ? "" : Uri.EscapeDataString(owner + "_" + locationId);
}
