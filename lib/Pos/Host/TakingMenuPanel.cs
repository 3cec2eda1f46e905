using System.Globalization;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Host;

/// <summary>
/// Панель над меню приёма заказа: часы, подсказка поиска (что нашлось, что добавлено последним). Части, что
/// зависят от раскладки экрана (Row, SearchField, Shows, Placeholder), пишутся вместе с настройками вида.
/// </summary>
public static partial class TakingMenuPanel
{
    /// <summary>Цвет подсказки: обычная, «добавлено» (гаснет сама), «ничего не нашлось».</summary>
    public enum HintTone
    {
        Muted,
        Success,
        Warning,
    }

    /// <summary>Подсказка поиска: текст и цвет.</summary>
    public sealed record SearchHintView(string Text, HintTone Tone);

    /// <summary>Что добавлено последним: название, сколько, когда.</summary>
    public sealed record LastAdded(string Name, double Quantity, DateTime At);

    /// <summary>Как долго подсказка «добавлено» остаётся после добавления.</summary>
    public static readonly TimeSpan AddedFresh = TimeSpan.FromSeconds(4);

    /// <summary>Как часто обновлять часы панели.</summary>
    public static TimeSpan ClockTick => TimeSpan.FromSeconds(10);

    public static string ClockText(DateTime now) => now.ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>Строка, которой в новом списке стало больше, чем в прежнем (новая или с большим количеством):
    /// её название и прибавка; null — ничего не прибавилось.</summary>
    public static (string, double)? Added(IReadOnlyList<TicketLine> previous, IReadOnlyList<TicketLine> lines)
    {
        var before = previous.ToDictionary(l => l.LineId, l => l.Quantity, StringComparer.Ordinal);
        for (var i = lines.Count - 1; i >= 0; i--)
        {
            var l = lines[i];
            if (l.IsCompanion) continue;
            var was = before.GetValueOrDefault(l.LineId);
            if (l.Quantity > was) return (l.Name, l.Quantity - was);
        }
        return null;
    }

    /// <summary>
    /// Подсказка под поиском: при запросе — сколько нашлось и что добавит Enter (или «ничего»); без запроса —
    /// что добавлено только что (пока свежо); иначе подсказки нет.
    /// </summary>
    public static SearchHintView? SearchHint(PosCatalogSearchTexts t, string text, int hits, string? pick, LastAdded? last, DateTime now)
    {
        if (text.Trim().Length > 0)
        {
            if (hits == 0) return new(PosCatalogSearchTexts.Fill(t.Nothing, "q", text.Trim()), HintTone.Warning);
            var found = PosCatalogSearchTexts.Fill(t.Found, "n", hits.ToString(CultureInfo.InvariantCulture));
            return new(pick is null ? found : found + " · " + PosCatalogSearchTexts.Fill(t.EnterAdds, "name", pick), HintTone.Muted);
        }
        if (last is not null && now - last.At <= AddedFresh)
            return new(PosCatalogSearchTexts.Fill(PosCatalogSearchTexts.Fill(t.Added, "name", last.Name), "qty",
                Orders.Logic.QtyFormat.FormatQty(last.Quantity)), HintTone.Success);
        return null;
    }
}
