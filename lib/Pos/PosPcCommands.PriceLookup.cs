using Garvora.Orders.Hall;

namespace Garvora.Pos;

/// <summary>Найденные товары меню: не больше запрошенного числа; <see cref="More"/> — нашлось больше.</summary>
public sealed record PosPriceLookup(IReadOnlyList<CdnMenuItem> Items, bool More);

public static partial class PosPcCommands
{
    /// <summary>
    /// Товары меню по запросу: название содержит запрос (без учёта регистра) или id/штрихкод совпадает с ним; сначала те,
    /// чьё название с запроса начинается. Пустой запрос — ничего.
    /// </summary>
    public static PosPriceLookup PriceLookup(IReadOnlyList<CdnCategory> categories, string query, int limit)
    {
        var q = query.Trim();
        if (q.Length == 0) return new PosPriceLookup([], false);
        var hits = categories.SelectMany(c => c.Items).DistinctBy(i => i.Id)
            .Where(i => i.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase) || i.Id == q || i.Barcode == q)
            .OrderBy(i => i.Name.StartsWith(q, StringComparison.CurrentCultureIgnoreCase) ? 0 : 1)
            .ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        return new PosPriceLookup(hits.Take(limit).ToList(), hits.Count > limit);
    }
}
