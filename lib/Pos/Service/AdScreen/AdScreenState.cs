using System.Globalization;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Service.AdScreen;

/// <summary>На сколько пауза или снятие товара: до снятия руками, на час, до конца дня.</summary>
public enum AdDuration { Manual, Hour, Day }

/// <summary>Что показывает рекламный экран сейчас.</summary>
public enum AdMonitorStatus { Playing, Paused, Off }

/// <summary>Пауза экрана или всей точки: до какого времени (null — пока не снимут) и почему.</summary>
public sealed record AdPause(DateTimeOffset? Until, string? Reason);

/// <summary>Картинка или видео рекламы с длительностью показа в секундах.</summary>
public sealed record AdMedia(string Kind, string? Url, int DurationSec)
{
    public bool Video => Kind == "video";
}

/// <summary>Рекламный экран точки: включён ли, пауза, сколько слайдов он крутит.</summary>
public sealed record AdMonitorView(string Id, string Name, bool Enabled, AdPause? Pause, int Slides);

/// <summary>Товар в рекламе: название, вид, цена и его картинка или видео.</summary>
public sealed record AdItemView(string Id, string Title, string TypeLabel, string Price, AdMedia Media)
{
    /// <summary>Поиск по названию и id без учёта регистра.</summary>
    public bool Matches(string query) =>
        Title.Contains(query, StringComparison.CurrentCultureIgnoreCase) || Id.Contains(query, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Товар, снятый с экрана (MonitorId) или со всех (null), до Until (null — пока не вернут).</summary>
public sealed record AdExclusion(string ItemId, string? MonitorId, DateTimeOffset? Until, string? Reason, AdItemView Item);

/// <summary>
/// Рекламные экраны точки, как их отдало облако: экраны, пауза точки, товары в рекламе и снятые товары.
/// Пауза и снятие с истёкшим сроком уже не действуют.
/// </summary>
public sealed record AdScreenState(
    IReadOnlyList<AdMonitorView> Monitors,
    AdPause? LocationPause,
    IReadOnlyList<AdItemView> Items,
    IReadOnlyList<AdExclusion> Excluded)
{
    public static readonly AdScreenState Empty = new([], null, [], []);

    /// <summary>Пауза есть и её срок не вышел (без срока — действует).</summary>
    public static bool Active(AdPause? pause, DateTimeOffset now) => pause is not null && (pause.Until is not { } u || u > now);

    public bool LocationPaused(DateTimeOffset now) => Active(LocationPause, now);

    /// <summary>Выключенный экран — Off; на паузе он сам или вся точка — Paused; иначе играет.</summary>
    public AdMonitorStatus StatusOf(AdMonitorView monitor, DateTimeOffset now) =>
        !monitor.Enabled ? AdMonitorStatus.Off
        : Active(monitor.Pause, now) || LocationPaused(now) ? AdMonitorStatus.Paused
        : AdMonitorStatus.Playing;

    /// <summary>Снятые товары, срок которых ещё не вышел.</summary>
    public IReadOnlyList<AdExclusion> LiveExclusions(DateTimeOffset now) =>
        Excluded.Where(e => e.Until is not { } u || u > now).ToList();

    /// <summary>Разбор ответа облака {monitors, locationPause, items, excluded}.</summary>
    public static AdScreenState Parse(JsonNode? node)
    {
        if (node is not JsonObject o) return Empty;
        var items = (o["items"] as JsonArray ?? []).OfType<JsonObject>().Select(ItemOf).ToList();
        var byId = items.ToDictionary(i => i.Id, StringComparer.Ordinal);
        return new AdScreenState(
            (o["monitors"] as JsonArray ?? []).OfType<JsonObject>().Select(m => new AdMonitorView(
                (string?)m["id"] ?? "", (string?)m["name"] ?? "", (bool?)m["enabled"] ?? true, PauseOf(m["pause"]),
                (int?)m["slides"] ?? 0)).ToList(),
            PauseOf(o["locationPause"]),
            items,
            (o["excluded"] as JsonArray ?? []).OfType<JsonObject>().Select(e =>
            {
                var id = (string?)e["itemId"] ?? "";
                // Товар, которого уже нет в рекламе, остаётся в списке снятых под своим id.
                var item = byId.GetValueOrDefault(id) ?? (e["item"] as JsonObject is { } io ? ItemOf(io) : new AdItemView(id, id, "", "", new AdMedia("image", null, 0)));
                return new AdExclusion(id, (string?)e["monitorId"], Time(e["until"]), (string?)e["reason"], item);
            }).ToList());
    }

    private static AdItemView ItemOf(JsonObject i)
    {
        var m = i["media"] as JsonObject;
        return new AdItemView((string?)i["id"] ?? "", (string?)i["title"] ?? "", (string?)i["type"] ?? "", (string?)i["price"] ?? "",
            new AdMedia((string?)m?["kind"] ?? "image", (string?)m?["url"], (int?)m?["durationSec"] ?? 0));
    }

    private static AdPause? PauseOf(JsonNode? n) => n is JsonObject p ? new AdPause(Time(p["until"]), (string?)p["reason"]) : null;

    private static DateTimeOffset? Time(JsonNode? n) =>
        (string?)n is { } s && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t) ? t : null;
}

/// <summary>Изменения рекламных экранов, которые касса отправляет облаку (JSON-операции).</summary>
public static class AdScreenLogic
{
    /// <summary>Срок: руками — без срока; час — через час; день — до конца текущих суток.</summary>
    public static DateTimeOffset? UntilFor(AdDuration duration, DateTimeOffset now) => duration switch
    {
        AdDuration.Hour => now.AddHours(1),
        AdDuration.Day => new DateTimeOffset(now.Date.AddDays(1), now.Offset),
        _ => null,
    };

    public static JsonObject PauseOp(string monitorId, DateTimeOffset? until, string? reason) =>
        Op("pause", ("monitorId", monitorId), ("until", Iso(until)), ("reason", reason));

    public static JsonObject ResumeOp(string monitorId) => Op("resume", ("monitorId", monitorId));

    public static JsonObject PauseLocationOp(DateTimeOffset? until, string? reason) =>
        Op("pauseLocation", ("until", Iso(until)), ("reason", reason));

    public static JsonObject ResumeLocationOp() => Op("resumeLocation");

    public static JsonObject SetEnabledOp(string monitorId, bool enabled)
    {
        var op = Op("setEnabled", ("monitorId", monitorId));
        op["enabled"] = enabled;
        return op;
    }

    public static JsonObject ExcludeOp(string itemId, string? monitorId, DateTimeOffset? until, string? reason) =>
        Op("exclude", ("itemId", itemId), ("monitorId", monitorId), ("until", Iso(until)), ("reason", reason));

    public static JsonObject IncludeOp(string itemId, string? monitorId) => Op("include", ("itemId", itemId), ("monitorId", monitorId));

    private static string? Iso(DateTimeOffset? at) => at?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    private static JsonObject Op(string kind, params (string Name, string? Value)[] fields)
    {
        var op = new JsonObject { ["op"] = kind };
        foreach (var (name, value) in fields) op[name] = value;
        return op;
    }
}

/// <summary>Чем кончилась отправка изменений: сделано, отказ облака (код и HTTP-статус) или облако недоступно.</summary>
public abstract record AdOpsOutcome
{
    public sealed record Done : AdOpsOutcome;
    public sealed record Rejected(string Code, int Status) : AdOpsOutcome;
    public sealed record Unavailable(string Message) : AdOpsOutcome;
}
