namespace Garvora.Pos.Catalog;

/// <summary>Элемент ряда, который подгоняется по ширине: ключ и естественная ширина (dip).</summary>
public sealed record PosFitItem(string Id, double Width);

/// <summary>Итог подгонки ряда: ключи, ушедшие в «Ещё», в порядке ряда.</summary>
public sealed record PosFitResult(IReadOnlyList<string> Overflow);

/// <summary>Правила подгонки кассы под экран: старт окна и ряды кнопок с «Ещё».</summary>
public static partial class PosAdaptiveFit
{
    /// <summary>Рабочая область меньше предпочтительного окна кассы (1280×820 dip).</summary>
    private const double CrampedWidth = 1280, CrampedHeight = 820;

    /// <summary>Стартовать развёрнутой: сенсорная касса или тесная рабочая область (в dip).</summary>
    public static bool StartMaximized(bool touch, double workWidth, double workHeight) =>
        touch || workWidth < CrampedWidth || workHeight < CrampedHeight;

    /// <summary>
    /// Раскладывает элементы по порядку в не более чем <paramref name="maxLines"/> строк шириной <paramref name="available"/>.
    /// Элементы с шириной в <paramref name="reserved"/> остаются всегда; из остальных в ряд идут первые, что помещаются вместе с
    /// кнопкой «Ещё» (<paramref name="moreWidth"/>), прочие уходят в «Ещё». Всё поместилось без «Ещё» — ничего не уходит.
    /// </summary>
    public static PosFitResult FitRow(IReadOnlyList<PosFitItem> items, double available, double moreWidth, int maxLines,
        double gap, IReadOnlyDictionary<string, double> reserved)
    {
        if (double.IsInfinity(available) || Fits(items, 0)) return new PosFitResult([]);
        var shown = items.Where(i => reserved.ContainsKey(i.Id)).ToHashSet();
        var overflow = new List<string>();
        foreach (var item in items)
        {
            if (shown.Contains(item)) continue;
            // Первый не поместившийся уводит в «Ещё» и всех после него: порядок ряда не меняется.
            if (overflow.Count == 0 && Fits(items.Where(i => shown.Contains(i) || i == item), moreWidth)) shown.Add(item);
            else overflow.Add(item.Id);
        }
        return new PosFitResult(overflow);

        bool Fits(IEnumerable<PosFitItem> row, double tail)
        {
            var line = 1;
            var used = 0.0;
            foreach (var w in row.Select(i => reserved.TryGetValue(i.Id, out var r) ? r : i.Width).Append(tail).Where(w => w > 0))
            {
                var need = used > 0 ? used + gap + w : w;
                if (need <= available) { used = need; continue; }
                if (++line > Math.Max(1, maxLines)) return false;
                used = w;
            }
            return true;
        }
    }
}
