using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Core.Staff;
using Garvora.Sync;

namespace Garvora.Pos.Service.LastCaller;

/// <summary>Звонок из журнала звонков точки: id запроса и звонка, точка, номер (null — скрыт), когда пришёл, сброшен ли.</summary>
public sealed record CallerCallRecord(string RequestId, string CallId, string LocationId, string? Phone, DateTimeOffset Received, bool Cancel);

/// <summary>Гость, для которого по звонку можно начать чек: id звонка и номер.</summary>
public sealed record CallerCandidate(string CallId, string Phone);

/// <summary>Звонок на экране «Последний звонок» и гость для чека (null — номер скрыт или звонок сброшен).</summary>
public sealed record CallerCall(CallerCallRecord Call, CallerCandidate? Candidate);

/// <summary>Кто звонил, по заказам точки: имя (null — не известно) и сколько было заказов.</summary>
public sealed record CallerIdentity(string? Name, int TotalOrders);

/// <summary>Последний адрес доставки гостя: id сохранённого адреса и сам адрес.</summary>
public sealed record CallerAddress(string? Id, string Address);

/// <summary>Журнал звонков точки перегружен или недоступен: последний звонок не показывается.</summary>
public sealed class PosCallerFlood(string message) : Exception(message);

/// <summary>У точки нет журнала звонков (телефония не подключена).</summary>
public sealed class PosCallerNoJournal(string message) : Exception(message);

/// <summary>
/// Журнал звонков точки в облаке ({ApiBase}/callers/…): последние звонки, кто звонил, его последний адрес доставки,
/// чем кончился звонок (заказ) и отчёт о звонках, пропущенных кассой.
/// </summary>
public sealed class LastCallerClient
{
    private readonly StaffApi _api;

    private LastCallerClient(StaffApi api) => _api = api;

    /// <summary>
    /// Клиент журнала. Хранилище, сессии и чтение заказов даёт касса; журнал и сведения о звонивших отвечает облако
    /// по заказам точки, поэтому клиент ходит только в <paramref name="api"/>.
    /// </summary>
    public static LastCallerClient Of<TDetail, TPii>(StaffApi api, IS3Storing storage, SessionManager sessions,
        Func<string, string, CancellationToken, Task<TDetail>> orderDetails, Func<string, string, CancellationToken, Task<TPii>> orderPii) =>
        new(api);

    private static string Q(string s) => Uri.EscapeDataString(s);

    /// <summary>
    /// Последние звонки точки, новые первыми. Нет журнала — <see cref="PosCallerNoJournal"/>; журнал перегружен или
    /// недоступен — <see cref="PosCallerFlood"/> (громкое чтение), тихое чтение при этом отдаёт исходную ошибку сети.
    /// </summary>
    public async Task<IReadOnlyList<CallerCall>> RecentAsync(string? owner, string locationId, bool loud, CancellationToken ct)
    {
        JsonNode? json;
        try
        {
            json = await _api.GetAsync($"/callers/recent?locationId={Q(locationId)}&owner={Q(owner ?? "")}", ct);
        }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.NotFound)
        {
            throw new PosCallerNoJournal("нет журнала звонков у точки " + locationId);
        }
        catch (HttpRequestException e) when (loud && e.StatusCode is HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable)
        {
            throw new PosCallerFlood("журнал звонков недоступен: " + (int)e.StatusCode!);
        }
        return (json?["calls"] as JsonArray ?? []).OfType<JsonObject>().Select(CallOf)
            .OrderByDescending(c => c.Call.Received).ToList();
    }

    internal static CallerCall CallOf(JsonObject o)
    {
        var record = new CallerCallRecord(
            (string?)o["requestId"] ?? "",
            (string?)o["callId"] ?? "",
            (string?)o["locationId"] ?? "",
            (string?)o["phone"] is { Length: > 0 } p ? p : null,
            DateTimeOffset.TryParse((string?)o["receivedAt"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at) ? at : DateTimeOffset.MinValue,
            (bool?)o["cancel"] ?? false);
        return new CallerCall(record, record.Phone is { } phone && !record.Cancel ? new CallerCandidate(record.CallId, phone) : null);
    }

    /// <summary>Кто звонил с номера: по заказам точки.</summary>
    public async Task<CallerIdentity> IdentityAsync(string locationId, string phone, CancellationToken ct)
    {
        var json = await _api.GetAsync($"/callers/identity?locationId={Q(locationId)}&phone={Q(phone)}", ct);
        return new CallerIdentity((string?)json?["name"] is { Length: > 0 } n ? n : null, (int?)json?["totalOrders"] ?? 0);
    }

    /// <summary>Узнаёт звонившего (номер есть, ещё не узнан) и кладёт его в <paramref name="identities"/> по id запроса.</summary>
    public async Task ResolveAsync(CallerCall call, IDictionary<string, CallerIdentity> identities, CancellationToken ct)
    {
        if (call.Call.Phone is not { } phone || identities.ContainsKey(call.Call.RequestId)) return;
        try
        {
            identities[call.Call.RequestId] = await IdentityAsync(call.Call.LocationId, phone, ct);
        }
        catch (HttpRequestException)
        {
            /* не узнан — звонок показывается без имени */
        }
    }

    /// <summary>Последний адрес доставки гостя с этого номера; null — доставок не было.</summary>
    public async Task<CallerAddress?> LastDeliveryAsync(string locationId, string phone, CancellationToken ct)
    {
        var json = await _api.GetAsync($"/callers/last-delivery?locationId={Q(locationId)}&phone={Q(phone)}", ct);
        return (string?)json?["address"] is { Length: > 0 } address ? new CallerAddress((string?)json["id"], address) : null;
    }

    /// <summary>Чем кончился звонок: заказом <paramref name="orderId"/>.</summary>
    public Task OutcomeAsync(string? owner, string locationId, string callId, string orderId, CancellationToken ct) =>
        _api.PostAsync("/callers/outcome", new JsonObject
        {
            ["owner"] = owner, ["locationId"] = locationId, ["callId"] = callId, ["orderId"] = orderId,
        }, ct);

    /// <summary>Отчёт о звонках, что прошли мимо кассы: время, с которого журнал стоял, и их id.</summary>
    public Task ReportAsync(CallerCallRecord call, DateTimeOffset stableAt, IReadOnlyList<string> bridgedIds, CancellationToken ct) =>
        _api.PostAsync("/callers/report", new JsonObject
        {
            ["requestId"] = call.RequestId,
            ["callId"] = call.CallId,
            ["stableAt"] = stableAt.ToString("O", CultureInfo.InvariantCulture),
            ["bridged"] = new JsonArray(bridgedIds.Select(id => (JsonNode)JsonValue.Create(id)).ToArray()),
        }, ct);
}
