/*
 * Reads and sets a location's kitchen pause in the cloud and interprets the replies.
 * KitchenPauseLogic turns a preset into a POST body, parses a reply object into PauseState and
 * derives the displayed look from the state and a given time. KitchenPauseClient sends both calls
 * through StaffApi, maps HTTP failures to PauseOutcome cases and keeps the last successful state
 * per location together with the caller's time. Callers pass now explicitly, so expiry and
 * end-of-day math depend only on their arguments.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Core.Staff;

namespace Garvora.Pos.Service.KitchenPause;

/// <summary>Пауза кухни точки: "open" — принимает, "busy" — принимает с добавкой к времени готовки,
/// "paused" — онлайн-заказы не принимаются; до <see cref="UntilAt"/> (null — до отмены).</summary>
public sealed record PauseState(string Mode, int ExtraPrepMinutes, DateTimeOffset? UntilAt, string? Reason, string? By);

/// <summary>Ответ облака на чтение или запись паузы.</summary>
public abstract record PauseOutcome
{
    public sealed record Done(PauseState State) : PauseOutcome;
    /// <summary>Облако отказало: код ответа и код причины.</summary>
    public sealed record Rejected(int Status, string Code) : PauseOutcome;
    /// <summary>Облако не ответило.</summary>
    public sealed record Unavailable(string Message) : PauseOutcome;
}

/// <summary>Правила паузы кухни: заготовки, вид состояния, тело запроса.</summary>
public static class KitchenPauseLogic
{
    /// <summary>
    /// Body maps Resume to "open", Busy to "busy" and the three timed presets to "paused".
    /// </summary>
    public enum Preset { Resume, Busy, Thirty, Sixty, EndOfDay }

    /// <summary>
    /// Derived view for display; an expired pause shows as Open whatever its mode.
    /// </summary>
    public enum Look { Open, Busy, Paused }

    public static readonly IReadOnlyList<int> BusyExtraOptions = [10, 15, 20, 30];
    /// <summary>
    /// The default is one of BusyExtraOptions.
    /// </summary>
    public const int BusyExtraDefault = 15;

    /// <summary>Истёкшая пауза — снова «открыто».</summary>
    public static Look LookOf(PauseState? s, DateTimeOffset now) =>
        s is null || (s.UntilAt is { } until && until <= now) ? Look.Open
        : s.Mode == "paused" ? Look.Paused
        : s.Mode == "busy" ? Look.Busy
        : Look.Open;

    public static bool Active(PauseState? s, DateTimeOffset now) => LookOf(s, now) != Look.Open;

    /// <summary>Запрос записи: 30/60 минут от <paramref name="now"/>, «до конца дня» — до местной полуночи, «занято» —
    /// с добавкой минут до отмены, «возобновить» — открыто.</summary>
    public static JsonObject Body(string locationId, Preset preset, DateTimeOffset now, int busyExtra, string? reason)
    {
        // EndOfDay is midnight after the wall-clock date in now's own offset: at 21:40 +03:00 it
        // is 00:00 +03:00 the next day, sent as 21:00Z. Resume and Busy have no end.
        DateTimeOffset? until = preset switch
        {
            Preset.Thirty => now.AddMinutes(30),
            Preset.Sixty => now.AddMinutes(60),
            Preset.EndOfDay => new DateTimeOffset(now.Date.AddDays(1), now.Offset),
            _ => null,
        };
        // untilAt is UTC round-trip text or null. Extra minutes are sent only for Busy, and the
        // reason is trimmed but dropped on Resume or when blank.
        return new JsonObject
        {
            ["locationId"] = locationId,
            ["mode"] = preset switch { Preset.Resume => "open", Preset.Busy => "busy", _ => "paused" },
            ["extraPrepMinutes"] = preset == Preset.Busy ? busyExtra : 0,
            ["untilAt"] = until?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            ["reason"] = preset == Preset.Resume || string.IsNullOrWhiteSpace(reason) ? null : reason.Trim(),
        };
    }

    /// <summary>
    /// A non-object reply gives null. A missing mode becomes "open" and missing minutes become 0.
    /// An untilAt that is absent or unparsable becomes null, and text without an offset is read as
    /// UTC.
    /// </summary>
    internal static PauseState? StateOf(JsonNode? node) => node is JsonObject o
        ? new PauseState((string?)o["mode"] ?? "open", (int?)o["extraPrepMinutes"] ?? 0,
            DateTimeOffset.TryParse((string?)o["untilAt"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var u) ? u : null,
            (string?)o["reason"], (string?)o["by"])
        : null;
}

/// <summary>Пауза кухни в облаке ({ApiBase}/kitchen-pause); последнее прочитанное по точке помнится.</summary>
public sealed class KitchenPauseClient
{
    private readonly StaffApi _api;
    /// <summary>
    /// Ordinal keys, so location ids differing only in case are cached separately.
    /// </summary>
    private readonly ConcurrentDictionary<string, (PauseState State, DateTimeOffset Read)> _last = new(StringComparer.Ordinal);

    private KitchenPauseClient(StaffApi api) => _api = api;

    public static KitchenPauseClient Of(StaffApi api) => new(api);

    /// <summary>Последнее прочитанное или записанное состояние точки и когда.</summary>
    public (PauseState State, DateTimeOffset Read)? Last(string locationId) =>
        _last.TryGetValue(locationId, out var v) ? v : null;

    /// <summary>
    /// The location id is URL-escaped, so characters such as &amp; or spaces cannot break the query
    /// string.
    /// </summary>
    public Task<PauseOutcome> ReadAsync(string locationId, DateTimeOffset now, CancellationToken ct) =>
        CallAsync(locationId, now, () => _api.GetAsync("kitchen-pause?locationId=" + Uri.EscapeDataString(locationId), ct));

    /// <summary>
    /// The cache key comes from the body; a body without locationId is cached under "".
    /// </summary>
    public Task<PauseOutcome> SetAsync(JsonObject body, DateTimeOffset now, CancellationToken ct) =>
        CallAsync((string?)body["locationId"] ?? "", now, () => _api.PostAsync("kitchen-pause", body, ct));

    private async Task<PauseOutcome> CallAsync(string locationId, DateTimeOffset now, Func<Task<JsonNode?>> call)
    {
        try
        {
            // An empty or non-object reply counts as an open kitchen and is cached as such.
            var state = KitchenPauseLogic.StateOf(await call()) ?? new PauseState("open", 0, null, null, null);
            // Only successful calls update the cache; failures leave the previous entry in place.
            _last[locationId] = (state, now);
            return new PauseOutcome.Done(state);
        }
        catch (HttpRequestException e) when (e.StatusCode is { } code)
        {
            // 403 becomes code "forbidden", and any other status becomes its number as text, e.g.
            // 409 gives "409".
            return new PauseOutcome.Rejected((int)code, code == System.Net.HttpStatusCode.Forbidden ? "forbidden" : ((int)code).ToString(CultureInfo.InvariantCulture));
        }
        catch (HttpRequestException e)
        {
            // A request failure without a status code becomes Unavailable. Other exception types,
            // such as cancellation, are not caught here and reach the caller.
            return new PauseOutcome.Unavailable(e.Message);
        }
    }
}
