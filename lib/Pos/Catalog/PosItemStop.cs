/*
 * The per-location stop list is a JSON object keyed by item id. StoppedNow reads it into the set
 * of ids still stopped at a given moment, and PatchMenu marks the same id as stopped or unstopped
 * in every category of the screen menu. PosItemStopWriter does a read-modify-write of that file:
 * Unstop removes the entry, Stop writes an entry with a null "until", and StopToday writes the
 * next local midnight. A missing file counts as an empty list. Transport failures become an
 * Offline or Failed result rather than an exception.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Orders.Hall;
using Garvora.Pos.Controller;
using Garvora.Sync;

namespace Garvora.Pos.Catalog;

/// <summary>Остановить товар (до отмены), остановить до конца дня или вернуть в продажу.</summary>
public enum PosStopMode
{
    Stop,
    StopToday,
    Unstop,
}

/// <summary>
/// Outcome of PosItemStopWriter.SetAsync; only Written means the file in storage was changed.
/// </summary>
public enum PosStopWrite
{
    Written,
    /// <summary>
    /// No HTTP response was received (no status code), so nothing is known to be written.
    /// </summary>
    Offline,
    /// <summary>Стоп-лист этой сети не ведётся кассой.</summary>
    Unsupported,
    /// <summary>
    /// The server answered with an HTTP error status.
    /// </summary>
    Failed,
}

/// <summary>Стоп-лист точки в бакете данных (users/{owner}/locations/{loc}/stoplist.json):
/// {"items": {"itemId": {"until": ISO или null, "categoryId": …}}}. Истёкшая остановка не действует.</summary>
public static class PosItemStop
{
    public static string PathOf(string ownerId, string locationId) => $"users/{ownerId}/locations/{locationId}/stoplist.json";

    /// <summary>Товары, остановленные сейчас.</summary>
    public static IReadOnlySet<string> StoppedNow(string? json, DateTimeOffset now)
    {
        var stopped = new HashSet<string>(StringComparer.Ordinal);
        // Blank input or a document without an "items" object gives an empty set, meaning nothing
        // is stopped.
        if (string.IsNullOrWhiteSpace(json) || JsonNode.Parse(json)?["items"] is not JsonObject items) return stopped;
        foreach (var (id, v) in items)
        {
            var until = (string?)v?["until"];
            // A null "until" means stopped until undone. An "until" without an offset is read as
            // UTC. An "until" that cannot be parsed, or one at or before now, does not stop the
            // item.
            if (until is null || (DateTimeOffset.TryParse(until, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var u) && u > now))
                stopped.Add(id);
        }
        return stopped;
    }

    /// <summary>Категория товара в меню экрана.</summary>
    public static string? CategoryOf(TakingUi ui, string itemId) =>
        ui.Categories.FirstOrDefault(c => c.Items.Any(i => i.Id == itemId))?.Id;

    /// <summary>Меню экрана с отметкой стопа у товара (во всех категориях, где он есть).</summary>
    public static TakingUi PatchMenu(TakingUi ui, string itemId, bool stop) => ui with
    {
        Categories = ui.Categories.Select(c => c.Items.Any(i => i.Id == itemId)
            ? c with { Items = c.Items.Select(i => i.Id == itemId ? i with { Stoplist = stop } : i).ToList() }
            : c).ToList(),
    };

    /// <summary>
    /// Text for the risk log, for example "Bread · stop-today · &lt;detail&gt;"; an empty detail
    /// drops the last part.
    /// </summary>
    public static string RiskDetail(string itemName, PosStopMode mode, string? detail) =>
        itemName + " · " + mode switch
        {
            PosStopMode.Stop => "stop",
            PosStopMode.StopToday => "stop-today",
            _ => "unstop",
        } + (string.IsNullOrEmpty(detail) ? "" : " · " + detail);
}

/// <summary>Запись стоп-листа точки.</summary>
public sealed class PosItemStopWriter(IS3Storing storage, Func<string> bucket, Func<CancellationToken, Task<string?>> ownerId,
    Func<bool> unsupported)
{
    /// <summary>
    /// Checked on every call, so a change to the unsupported flag takes effect without rebuilding
    /// the writer.
    /// </summary>
    public bool Writable => !unsupported();

    /// <summary>Останавливает или возвращает товар; ответ — итог и подробность (до какого времени).
    /// «До конца дня» — до полуночи в часовом поясе точки (без пояса — местном).</summary>
    public async Task<(PosStopWrite Write, string Detail)> SetAsync(string itemId, string? categoryId, string locationId,
        PosStopMode mode, string? timezone, CancellationToken ct)
    {
        if (!Writable) return (PosStopWrite.Unsupported, "");
        try
        {
            var owner = await ownerId(ct) ?? throw new InvalidOperationException("нет входа");
            var key = PosItemStop.PathOf(owner, locationId);
            JsonObject root;
            // A missing file (not-found) or a non-object document starts from an empty root, so
            // the first stop creates the file.
            try { root = JsonNode.Parse(await storage.DownloadTextAsync(bucket(), key, ct)) as JsonObject ?? new JsonObject(); }
            catch (HttpRequestException e) when (Auth.Storage.StorageErrors.IsNotFound(e)) { root = new JsonObject(); }
            var items = root["items"] as JsonObject ?? new JsonObject();
            // Reattaches the items object, which may be new, so it is serialized with the root.
            root["items"] = items;
            string detail = "";
            if (mode == PosStopMode.Unstop)
            {
                // Removing an id that is not listed changes nothing, but the file is still
                // uploaded.
                items.Remove(itemId);
            }
            else
            {
                // Plain Stop keeps until null, which StoppedNow treats as indefinite.
                DateTimeOffset? until = null;
                if (mode == PosStopMode.StopToday)
                {
                    var zone = ZoneOf(timezone);
                    var local = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone);
                    var midnight = local.Date.AddDays(1);
                    // The offset is taken at midnight itself, so a clock change during the day is
                    // respected; for example, local 22:10 at +03:00 gives the next 00:00 +03:00.
                    until = new DateTimeOffset(midnight, zone.GetUtcOffset(midnight));
                    detail = until.Value.ToString("yyyy-MM-dd HH:mm zzz", CultureInfo.InvariantCulture);
                }
                // Replaces any earlier entry for the item, so switching from StopToday to Stop
                // removes the time limit.
                items[itemId] = new JsonObject
                {
                    ["until"] = until?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
                    ["categoryId"] = categoryId,
                };
            }
            await storage.PutBytesAsync(bucket(), key, Encoding.UTF8.GetBytes(root.ToJsonString()), ct);
            return (PosStopWrite.Written, detail);
        }
        catch (HttpRequestException e) when (e.StatusCode is null)
        {
            // A missing status code means the request got no response at all, which is reported as
            // offline.
            return (PosStopWrite.Offline, e.Message);
        }
        catch (HttpRequestException e)
        {
            return (PosStopWrite.Failed, e.Message);
        }
    }

    /// <summary>
    /// A null, empty, unknown or invalid zone id falls back to the machine's local zone. Menu
    /// periods use the same rule.
    /// </summary>
    internal static TimeZoneInfo ZoneOf(string? id)
    {
        try { return id is { Length: > 0 } ? TimeZoneInfo.FindSystemTimeZoneById(id) : TimeZoneInfo.Local; }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { return TimeZoneInfo.Local; }
    }
}
