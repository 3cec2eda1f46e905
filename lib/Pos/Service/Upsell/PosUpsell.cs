using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.Controller;

namespace Garvora.Pos.Service.Upsell;

/// <summary>Предложение «к этому берут»: товар меню с ценой для кнопки под чеком.</summary>
public sealed record UpsellSuggestion(string ItemId, string Name, double Price);

/// <summary>К чему привязаны предложения: товар, после добавления которого они появились (и строка, если известна).
/// Убрали этот товар из чека — предложения пропадают.</summary>
public sealed record UpsellAnchor(string ItemId, string? LineId);

/// <summary>Правила допродажи на экране заказа: что только что добавили, что к нему предложить, что из
/// предложенного ещё показывать.</summary>
public static class PosUpsell
{
    /// <summary>Сколько предложений показывать за раз.</summary>
    public const int Max = 3;

    /// <summary>Количество каждого товара в новых строках чека (id товара → сумма количеств).</summary>
    public static IReadOnlyDictionary<string, double> Snapshot(IReadOnlyList<TicketLine> lines)
    {
        var map = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var l in lines)
        {
            if (l.IsCompanion || l.ItemId.Length == 0) continue;
            map[l.ItemId] = map.GetValueOrDefault(l.ItemId) + l.Quantity;
        }
        return map;
    }

    /// <summary>Товар, которого в чеке стало больше, чем в снимке <paramref name="seen"/> (из таких — последний
    /// в чеке); null — ничего не добавилось или снимка нет (открытый заказ с уже набранными строками).</summary>
    public static string? JustAdded(IReadOnlyDictionary<string, double>? seen, IReadOnlyList<TicketLine> lines)
    {
        if (seen == null) return null;
        var now = Snapshot(lines);
        for (int i = lines.Count - 1; i >= 0; i--)
        {
            var id = lines[i].ItemId;
            if (now.TryGetValue(id, out var q) && q > seen.GetValueOrDefault(id)) return id;
        }
        return null;
    }

    /// <summary>Товар меню по id (в категориях экрана); null — его нет в меню.</summary>
    public static CdnMenuItem? Item(TakingUi ui, string itemId) =>
        ui.Categories.SelectMany(c => c.Items).FirstOrDefault(i => i.Id == itemId);

    /// <summary>Предложения к добавленному товару по таблице совместных покупок: по убыванию доли, только
    /// товары меню, которых нет в стоп-листе и ещё нет в чеке, кроме <paramref name="skip"/>; не больше
    /// <see cref="Max"/>. Без таблицы (ещё не загружена) или без пар у товара — пусто.</summary>
    public static IReadOnlyList<UpsellSuggestion> ForAdded(TakingUi ui, string itemId,
        IReadOnlyDictionary<string, IReadOnlyList<CopurchaseEntry>>? table, IReadOnlyCollection<string>? skip)
    {
        if (table == null || !table.TryGetValue(itemId, out var pairs)) return [];
        var onTicket = ui.Lines.Select(l => l.ItemId).ToHashSet(StringComparer.Ordinal);
        var list = new List<UpsellSuggestion>();
        foreach (var p in pairs.OrderByDescending(p => p.Score))
        {
            if (p.ItemId == itemId || onTicket.Contains(p.ItemId) || skip?.Contains(p.ItemId) == true) continue;
            if (list.Any(s => s.ItemId == p.ItemId)) continue;
            if (Item(ui, p.ItemId) is not { Stoplist: false } item) continue;
            list.Add(new UpsellSuggestion(item.Id, item.Name, item.Price));
            if (list.Count == Max) break;
        }
        return list;
    }

    /// <summary>Предложения после правки чека: предложенное, что уже в чеке, убирается; товар-якорь ушёл из
    /// чека — пропадают все. Пустой список снимает якорь.</summary>
    public static (IReadOnlyList<UpsellSuggestion> Suggestions, UpsellAnchor? Anchor) Reconcile(
        IReadOnlyList<UpsellSuggestion>? suggestions, UpsellAnchor? anchor, IReadOnlyList<TicketLine> lines)
    {
        var onTicket = lines.Select(l => l.ItemId).ToHashSet(StringComparer.Ordinal);
        if (suggestions == null || suggestions.Count == 0 || (anchor != null && !onTicket.Contains(anchor.ItemId)))
            return ([], null);
        var left = suggestions.Where(s => !onTicket.Contains(s.ItemId)).ToList();
        return left.Count == 0 ? ([], null) : (left, anchor);
    }
}
