using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Auth.Storage;
using Garvora.Sync;

namespace Garvora.Pos.Service.Upsell;

/// <summary>Пара совместной покупки: товар и доля чеков с исходным товаром, где он тоже был (0..1).</summary>
public sealed record CopurchaseEntry(string ItemId, double Score);

/// <summary>
/// Таблица совместных покупок точки — файл <c>{s3Prefix}/copurchase.json</c> в бакете данных владельца:
/// <c>{"pairs": {"товар": [{"itemId": "…", "score": 0.4}, …]}}</c>. Прочитанная таблица держится в памяти
/// (<see cref="Peek"/>); нет файла или сети — пустая таблица.
/// </summary>
public sealed class CopurchaseClient(IS3Storing storage, SessionManager sessions)
{
    private readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<CopurchaseEntry>>> _cache = new();

    public static string PathOf(string s3Prefix) => s3Prefix.TrimEnd('/') + "/copurchase.json";

    /// <summary>Уже прочитанная таблица; null — ещё не читали.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<CopurchaseEntry>>? Peek(string s3Prefix) =>
        _cache.TryGetValue(s3Prefix, out var t) ? t : null;

    /// <summary>Читает таблицу из облака и запоминает её. Отмена пробрасывается; прочие сбои — пустая таблица
    /// (она не запоминается, следующий вызов читает снова).</summary>
    public async Task<IReadOnlyDictionary<string, IReadOnlyList<CopurchaseEntry>>> LoadAsync(string s3Prefix, CancellationToken ct)
    {
        string json;
        try
        {
            var brand = await sessions.BrandAsync(ct);
            json = await storage.DownloadTextAsync(brand.DataBucket, PathOf(s3Prefix), ct);
        }
        catch (HttpRequestException e) when (StorageErrors.IsNotFound(e))
        {
            return _cache[s3Prefix] = new Dictionary<string, IReadOnlyList<CopurchaseEntry>>();
        }
        catch (Exception e) when (e is HttpRequestException or InvalidOperationException)
        {
            return new Dictionary<string, IReadOnlyList<CopurchaseEntry>>();
        }
        return _cache[s3Prefix] = Parse(json);
    }

    /// <summary>Разбор файла; битые записи пропускаются.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<CopurchaseEntry>> Parse(string json)
    {
        var map = new Dictionary<string, IReadOnlyList<CopurchaseEntry>>(StringComparer.Ordinal);
        JsonObject? pairs;
        try { pairs = JsonNode.Parse(json)?["pairs"] as JsonObject; }
        catch (System.Text.Json.JsonException) { return map; }
        foreach (var (item, arr) in pairs ?? [])
        {
            if (arr is not JsonArray a) continue;
            var list = a.OfType<JsonObject>()
                .Select(o => (Id: (string?)o["itemId"], Score: o["score"] is JsonValue v && v.TryGetValue<double>(out var d) ? d : 0))
                .Where(x => !string.IsNullOrEmpty(x.Id))
                .Select(x => new CopurchaseEntry(x.Id!, x.Score))
                .ToList();
            if (list.Count > 0) map[item] = list;
        }
        return map;
    }
}
