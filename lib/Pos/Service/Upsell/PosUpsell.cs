using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Core.Support;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.Controller;
using Garvora.Sync;

namespace Garvora.Pos.Service.Upsell;

/// <summary>Что берут вместе с позицией: другая позиция и сколько раз их брали вместе.</summary>
public sealed record CopurchaseEntry(string ItemId, int Count);

/// <summary>Предложение «к этому берут»: позиция меню и её цена.</summary>
public sealed record UpsellSuggestion(string ItemId, string Name, double Price);

/// <summary>К какой позиции чека относятся предложения (строка — если известна).</summary>
public sealed record UpsellAnchor(string ItemId, string? LineId);

/// <summary>
/// Таблица совместных покупок точки ({домен точки}/copurchase.json в данных бренда:
/// {"items": {"позиция": [{"itemId", "count"}]}}), прочитанная один раз на домен. Нет файла — пустая таблица.
/// </summary>
public sealed class CopurchaseClient(IS3Storing storage, SessionManager sessions)
{
    private readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, IReadOnlyList<CopurchaseEntry>>> _tables = new(StringComparer.Ordinal);

    /// <summary>Таблица, если уже прочитана; иначе null.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<CopurchaseEntry>>? Peek(string domain) =>
        _tables.TryGetValue(domain, out var t) ? t : null;

    public async Task<IReadOnlyDictionary<string, IReadOnlyList<CopurchaseEntry>>> LoadAsync(string domain, CancellationToken ct)
    {
        if (Peek(domain) is { } known) return known;
        IReadOnlyDictionary<string, IReadOnlyList<CopurchaseEntry>> table;
        try
        {
            var brand = await sessions.BrandAsync(ct);
            table = Parse(await storage.DownloadTextAsync(brand.DataBucket, domain.TrimEnd('/') + "/copurchase.json", ct));
        }
        catch (GarvoraCoreException e) when (e.Kind == CoreErrorKind.NotFound)
        {
            // У точки нет таблицы: предложений из неё нет.
            table = new Dictionary<string, IReadOnlyList<CopurchaseEntry>>();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Сбой чтения: без таблицы сейчас, следующая позиция попробует снова.
            return new Dictionary<string, IReadOnlyList<CopurchaseEntry>>();
        }
        _tables[domain] = table;
        return table;
    }

    public static IReadOnlyDictionary<string, IReadOnlyList<CopurchaseEntry>> Parse(string? json)
    {
        var result = new Dictionary<string, IReadOnlyList<CopurchaseEntry>>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(json) || JsonNode.Parse(json)?["items"] is not JsonObject items) return result;
        foreach (var (id, node) in items)
            result[id] = (node as JsonArray ?? [])
                .OfType<JsonObject>()
                .Select(o => new CopurchaseEntry((string?)o["itemId"] ?? "", (int?)o["count"] ?? 0))
                .Where(e => e.ItemId.Length > 0 && e.Count > 0)
                .OrderByDescending(e => e.Count)
                .ToList();
        return result;
    }
}

/// <summary>Правила «к этому берут»: что только что добавили и что к нему предложить.</summary>
public static class PosUpsell
{
    private const int MaxSuggestions = 3;

    /// <summary>Количество по строкам чека — с чем сравнить следующий чек.</summary>
    public static IReadOnlyDictionary<string, double> Snapshot(IReadOnlyList<TicketLine> lines) =>
        lines.GroupBy(l => l.LineId).ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity), StringComparer.Ordinal);

    /// <summary>Позиция последней новой (или выросшей) строки по сравнению с <paramref name="seen"/>; без снимка — ничего.</summary>
    public static string? JustAdded(IReadOnlyDictionary<string, double>? seen, IReadOnlyList<TicketLine> lines)
    {
        if (seen is null) return null;
        for (var i = lines.Count - 1; i >= 0; i--)
        {
            var l = lines[i];
            if (l.IsCompanion) continue;
            if (!seen.TryGetValue(l.LineId, out var was) || l.Quantity > was) return l.ItemId;
        }
        return null;
    }

    public static CdnMenuItem? Item(TakingUi ui, string itemId) =>
        ui.Categories.SelectMany(c => c.Items).FirstOrDefault(i => i.Id == itemId);

    /// <summary>
    /// Предложения к позиции из таблицы совместных покупок: чаще взятые первыми, только есть в меню и не в стопе,
    /// не в чеке и не сама позиция; не больше <paramref name="max"/> (по умолчанию трёх). Без таблицы — нет.
    /// </summary>
    public static IReadOnlyList<UpsellSuggestion> ForAdded(TakingUi ui, string itemId,
        IReadOnlyDictionary<string, IReadOnlyList<CopurchaseEntry>>? table, int? max)
    {
        if (table is null || !table.TryGetValue(itemId, out var entries)) return [];
        var onTicket = ui.Lines.Select(l => l.ItemId).ToHashSet(StringComparer.Ordinal);
        return entries
            .Where(e => e.ItemId != itemId && !onTicket.Contains(e.ItemId))
            .Select(e => Item(ui, e.ItemId))
            .OfType<CdnMenuItem>()
            .Where(i => !i.Stoplist)
            .Take(max ?? MaxSuggestions)
            .Select(i => new UpsellSuggestion(i.Id, i.Name, i.Price))
            .ToList();
    }

    /// <summary>Предложения, ещё уместные для чека: позиция-якорь на месте, предложенное ещё не взято.</summary>
    public static (IReadOnlyList<UpsellSuggestion>, UpsellAnchor?) Reconcile(IReadOnlyList<UpsellSuggestion>? list,
        UpsellAnchor? anchor, IReadOnlyList<TicketLine> lines)
    {
        if (list is null || list.Count == 0) return ([], anchor);
        if (anchor is not null && !lines.Any(l => l.ItemId == anchor.ItemId && (anchor.LineId is null || l.LineId == anchor.LineId)))
            return ([], null);
        var taken = lines.Select(l => l.ItemId).ToHashSet(StringComparer.Ordinal);
        return (list.Where(s => !taken.Contains(s.ItemId)).ToList(), anchor);
    }
}
