using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Auth.Storage;
using Garvora.Pos.Controller;
using Garvora.Sync;

namespace Garvora.Pos.Catalog;

/// <summary>Остатки на плитках меню: выключены, только мало/нет, или всегда.</summary>
public enum PosStockOnTileMode
{
    Off,
    Low,
    All,
}

/// <summary>Уровень остатка: есть, мало, нет.</summary>
public enum PosStockLevel
{
    Ok,
    Low,
    Out,
}

/// <summary>Остаток одной позиции склада и с какого количества он считается малым (null — порог по умолчанию).</summary>
public sealed record PosStockEntry(double Qty, double? Low);

/// <summary>Снимок остатков точки: когда снят и остатки по ключу склада (штрихкод, id товара или id SKU).</summary>
public sealed record PosStockSnapshot(DateTimeOffset? At, IReadOnlyDictionary<string, PosStockEntry> Items)
{
    public bool Equals(PosStockSnapshot? other) =>
        other is not null && At == other.At && Items.Count == other.Items.Count
        && Items.All(kv => other.Items.TryGetValue(kv.Key, out var v) && v == kv.Value);

    public override int GetHashCode() => HashCode.Combine(At, Items.Count);

    /// <summary>Разбор файла: {"at": ISO, "items": {"ключ": {"qty": n, "low": m}} или {"ключ": n}}; битые записи пропускаются.</summary>
    public static PosStockSnapshot Parse(string json)
    {
        var items = new Dictionary<string, PosStockEntry>(StringComparer.Ordinal);
        JsonObject? o;
        try { o = JsonNode.Parse(json) as JsonObject; }
        catch (JsonException) { return new PosStockSnapshot(null, items); }
        static double? Num(JsonNode? n) => n is JsonValue v && v.TryGetValue(out double d) && double.IsFinite(d) ? d : null;
        foreach (var (key, n) in o?["items"] as JsonObject ?? [])
        {
            if (Num(n) is { } plain) items[key] = new PosStockEntry(plain, null);
            else if (Num(n?["qty"]) is { } qty) items[key] = new PosStockEntry(qty, Num(n?["low"]));
        }
        var at = (string?)(o?["at"] as JsonValue) is { } s
            && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) ? t : (DateTimeOffset?)null;
        return new PosStockSnapshot(at, items);
    }
}

/// <summary>Плашка остатка на плитке: текст, подсказка, уровень и устарел ли снимок.</summary>
public sealed record PosTileStockBadge(string Text, string Title, PosStockLevel Level, bool Stale);

/// <summary>Какие ключи склада у товаров меню: ключ самого товара и id его SKU (если у товара матрица).</summary>
public sealed record InventoryIndex(
    IReadOnlyDictionary<string, string> ByItemId,
    IReadOnlyDictionary<string, IReadOnlyList<string>> SkusByItem);

/// <summary>Правила остатков на плитках.</summary>
public static class PosTileStock
{
    /// <summary>Как часто перечитывать снимок остатков.</summary>
    public static readonly TimeSpan Refresh = TimeSpan.FromMinutes(2);

    /// <summary>Порог «мало», когда у позиции своего нет.</summary>
    public const double DefaultLow = 5;

    /// <summary>Режим из настройки ("off", "low", "all"); прочее — выключено.</summary>
    public static PosStockOnTileMode ModeOf(string? code) => code switch
    {
        "low" => PosStockOnTileMode.Low,
        "all" => PosStockOnTileMode.All,
        _ => PosStockOnTileMode.Off,
    };

    /// <summary>
    /// Плашка товара: у товара с SKU — сумма остатков его SKU, иначе остаток его ключа (без ключа — id товара); нет
    /// данных — плашки нет. Нет (0 и меньше), мало (не выше порога) или есть; в режиме «мало» плашка только у «мало»
    /// и «нет». Снимок устарел, когда последнее чтение не удалось или он старше трёх интервалов обновления.
    /// </summary>
    public static PosTileStockBadge? BadgeOf(PosMenuExtras extras, PosStockSnapshot snapshot, bool failed, string itemId,
        string? key, IReadOnlyList<string>? skus, string? locale, DateTime now, long nowMs)
    {
        if (extras.StockOnTile == PosStockOnTileMode.Off) return null;
        var entries = skus is { Count: > 0 }
            ? skus.Select(s => snapshot.Items.GetValueOrDefault(s)).OfType<PosStockEntry>().ToList()
            : snapshot.Items.GetValueOrDefault(key ?? itemId) is { } one ? [one] : [];
        if (entries.Count == 0) return null;
        var qty = entries.Sum(e => Math.Max(0, e.Qty));
        var low = entries.Sum(e => e.Low ?? DefaultLow);
        var level = qty <= 0 ? PosStockLevel.Out : qty <= low ? PosStockLevel.Low : PosStockLevel.Ok;
        if (extras.StockOnTile == PosStockOnTileMode.Low && level == PosStockLevel.Ok) return null;
        var stale = failed || snapshot.At is not { } at || nowMs - at.ToUnixTimeMilliseconds() > 3 * Refresh.TotalMilliseconds;
        var en = locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true;
        var amount = qty.ToString("0.##", CultureInfo.CurrentCulture);
        var text = level == PosStockLevel.Out ? (en ? "out of stock" : "нет в наличии") : (en ? "left: " : "осталось: ") + amount;
        var when = snapshot.At is { } t2 ? t2.ToLocalTime().ToString(now.Date == t2.ToLocalTime().Date ? "HH:mm" : "dd.MM HH:mm", CultureInfo.InvariantCulture) : "—";
        var title = (en ? "Stock " : "Остаток ") + amount + (en ? " as of " : " на ") + when
            + (stale ? en ? " (may be out of date)" : " (мог устареть)" : "");
        return new PosTileStockBadge(text, title, level, stale);
    }
}

/// <summary>
/// Снимок остатков точки из облака (users/{владелец}/locations/{точка}/stock.json): читается не чаще
/// <see cref="PosTileStock.Refresh"/> (с <c>force</c> — сразу). Файла нет — пустой снимок; сбой чтения — прежний
/// снимок с отметкой сбоя.
/// </summary>
public sealed class PosStockSnapshotRepository(IS3Storing storage, SessionManager sessions, Action<Exception>? onWarning)
{
    /// <summary>Снимок (null — ещё ни разу не прочитан) и не удалось ли последнее чтение.</summary>
    public sealed record Result(PosStockSnapshot? Snapshot, bool Failed);

    private readonly Dictionary<string, (Result Result, DateTimeOffset ReadAt)> _last = new(StringComparer.Ordinal);

    public static string PathOf(string ownerId, string locationId) => $"users/{ownerId}/locations/{locationId}/stock.json";

    public async Task<Result> LoadAsync(string locationId, bool force, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        if (!force && _last.TryGetValue(locationId, out var last) && now - last.ReadAt < PosTileStock.Refresh) return last.Result;
        Result result;
        try
        {
            var owner = await sessions.CurrentOwnerIdAsync(ct);
            if (string.IsNullOrEmpty(owner)) return new Result(null, true);
            var brand = await sessions.BrandAsync(ct);
            var json = await storage.DownloadTextAsync(brand.DataBucket, PathOf(owner, locationId), ct);
            result = new Result(PosStockSnapshot.Parse(json), false);
        }
        catch (HttpRequestException e) when (StorageErrors.IsNotFound(e))
        {
            result = new Result(new PosStockSnapshot(null, new Dictionary<string, PosStockEntry>()), false);
        }
        catch (Exception e) when (e is HttpRequestException or InvalidOperationException or IOException)
        {
            onWarning?.Invoke(e);
            var kept = _last.TryGetValue(locationId, out var prev) ? prev.Result.Snapshot : null;
            return new Result(kept, true);
        }
        _last[locationId] = (result, now);
        return result;
    }
}
