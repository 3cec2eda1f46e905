/*
 * Keeps and writes the dish tile order of a location. PosTileOrder works on plain id lists: Apply
 * sorts each category's dishes by it, and Move builds the next order after a drag.
 * PosTileOrderPending keeps on disk, per location, an order not yet written and whether the write
 * must be retried. PosTileOrderWriter reads the location file, replaces only its "tileOrder"
 * block, raises "rev", writes the file back and announces the change. It runs under the same
 * per-file gate as the category order writer, so their read-change-write steps never interleave.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Auth.Storage;
using Garvora.Orders.Hall;
using Garvora.Sync;

namespace Garvora.Pos.Service.Arrange;

/// <summary>Порядок плиток блюд (блок "tileOrder" файла точки): id по порядку; не названные идут следом в порядке меню.</summary>
public static class PosTileOrder
{
    /// <summary>Id всех блюд категорий (каждое один раз) в порядке <paramref name="order"/>.</summary>
    public static IReadOnlyList<string> OrderedAll(IReadOnlyList<CdnCategory> categories, IReadOnlyList<string> order) =>
        Apply(categories, order).SelectMany(c => c.Items).Select(i => i.Id).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>Категории с блюдами в порядке <paramref name="order"/>; не названные — за названными, как были.</summary>
    public static IReadOnlyList<CdnCategory> Apply(IReadOnlyList<CdnCategory> shown, IReadOnlyList<string> order)
    {
        // Rank is the position in order. TryAdd keeps the first position of a repeated id, so [x,
        // y, x] ranks x as 0.
        var rank = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < order.Count; i++) rank.TryAdd(order[i], i);
        // Dishes missing from order get int.MaxValue. OrderBy is stable, so they keep their menu
        // order after the named ones: order [x, y] on items [z, y, x] gives [x, y, z].
        return shown.Select(c => c with { Items = c.Items.OrderBy(it => rank.TryGetValue(it.Id, out var r) ? r : int.MaxValue).ToList() })
            .ToList();
    }

    /// <summary>Порядок, где <paramref name="source"/> встал на место <paramref name="target"/>; null — кого-то нет или это одно место.</summary>
    public static IReadOnlyList<string>? Move(IReadOnlyList<string> ids, string source, string targetId)
    {
        // Both indexes are taken in the unchanged list. After source is removed it is inserted at
        // the target's old index, so it ends after the target when moving down and before it when
        // moving up. For example, [a, b, c, d] with a dropped on c gives [b, c, a, d].
        var from = ids.ToList().IndexOf(source);
        var to = ids.ToList().IndexOf(targetId);
        if (from < 0 || to < 0 || from == to) return null;
        var list = ids.ToList();
        list.RemoveAt(from);
        list.Insert(to, source);
        return list;
    }
}

/// <summary>
/// Порядок плиток, ещё не записанный в файл точки (tile-order-pending.json): по точкам — id и надо ли повторить запись.
/// </summary>
public sealed class PosTileOrderPending(string path)
{
    private readonly object _gate = new();

    private JsonObject Load()
    {
        // A missing file, JSON that is not an object, or unparsable JSON all read as an empty
        // object.
        try { return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new() : new(); }
        catch (System.Text.Json.JsonException) { return new(); }
    }

    private void Save(JsonObject all)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The old file is not touched until the finished temp file replaces it.
        File.WriteAllText(path + ".tmp", all.ToJsonString());
        File.Move(path + ".tmp", path, true);
    }

    public IReadOnlyList<string>? Get(string loc)
    {
        // Null means no pending order for this location.
        lock (_gate) return Load()[loc] is JsonObject o ? PosCategoryOrder.Ids(o["ids"]) : null;
    }

    /// <summary>Запись надо повторить, когда вернётся сеть.</summary>
    public bool Retry(string loc)
    {
        lock (_gate) return Load()[loc]?["dirty"]?.GetValue<bool>() == true;
    }

    public void Put(string loc, IReadOnlyList<string> ids, bool dirty)
    {
        lock (_gate)
        {
            var all = Load();
            // Replaces the location's whole entry, ids and flag together.
            all[loc] = new JsonObject { ["ids"] = new JsonArray(ids.Select(i => (JsonNode)i).ToArray()), ["dirty"] = dirty };
            Save(all);
        }
    }

    public void Clear(string loc)
    {
        lock (_gate)
        {
            var all = Load();
            // Saves only when the location had an entry.
            if (all.Remove(loc)) Save(all);
        }
    }
}

/// <summary>Чем кончилась запись порядка плиток.</summary>
public enum TileOrderSaveKind { Written, ReadFailed, Denied, Offline, Error }

public sealed record TileOrderSaveResult(TileOrderSaveKind Kind, long Rev = 0);

/// <summary>Пишет порядок плиток в файл точки и объявляет другим кассам, что файл сменился.</summary>
public sealed class PosTileOrderWriter(IS3Storing storage, Func<string> bucket,
    Func<JsonObject, CancellationToken, Task<bool>>? send, Action<string, long>? applied, Action<Exception>? announceFailed)
{
    public Task<TileOrderSaveResult> SaveAsync(string path, string loc, IReadOnlyList<string> ids, CancellationToken ct) =>
        PosLocationFileGate.RunAsync(bucket(), path, () => WriteAsync(path, loc, ids, ct), ct);

    private async Task<TileOrderSaveResult> WriteAsync(string path, string loc, IReadOnlyList<string> ids, CancellationToken ct)
    {
        JsonObject file;
        try
        {
            // The catch order sorts download failures. Access refused gives Denied, and no status
            // code gives Offline. Any other HTTP error, including a missing file, or unparsable
            // JSON gives ReadFailed.
            file = JsonNode.Parse(await storage.DownloadTextAsync(bucket(), path, ct)) as JsonObject ?? new();
        }
        catch (HttpRequestException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized)
        { return new(TileOrderSaveKind.Denied); }
        catch (HttpRequestException e) when (e.StatusCode is null) { return new(TileOrderSaveKind.Offline); }
        catch (Exception e) when (e is HttpRequestException or System.Text.Json.JsonException)
        { return new(TileOrderSaveKind.ReadFailed); }
        // A missing or non-integer rev counts as 0, so rev 7 becomes 8 and no rev becomes 1.
        var rev = (file["rev"] is JsonValue v && v.TryGetValue(out long r) ? r : 0) + 1;
        // Only this block is replaced; the rest of the file, such as categoryOrder, is written
        // back as it was read.
        file["tileOrder"] = new JsonArray(ids.Select(i => (JsonNode)i).ToArray());
        file["rev"] = rev;
        try
        {
            await storage.PutBytesAsync(bucket(), path, Encoding.UTF8.GetBytes(file.ToJsonString()), ct);
        }
        catch (HttpRequestException e) when (e.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized)
        { return new(TileOrderSaveKind.Denied); }
        catch (HttpRequestException e) when (e.StatusCode is null) { return new(TileOrderSaveKind.Offline); }
        catch (HttpRequestException) { return new(TileOrderSaveKind.Error); }
        // Runs only after the upload succeeded and before the announcement, with the new revision.
        applied?.Invoke(loc, rev);
        if (send is not null)
            try
            {
                // The announcement is not part of the save. A failure of the caught kinds goes to
                // announceFailed, and the result stays Written.
                await send(new JsonObject
                {
                    ["type"] = "pos.settings.changed",
                    ["file"] = "pos-settings",
                    ["locationId"] = loc,
                    ["rev"] = rev,
                    ["sections"] = new JsonArray("tileOrder"),
                }, ct);
            }
            catch (Exception e) when (e is HttpRequestException or IOException or InvalidOperationException) { announceFailed?.Invoke(e); }
        return new(TileOrderSaveKind.Written, rev);
    }
}
