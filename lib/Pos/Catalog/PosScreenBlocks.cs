namespace Garvora.Pos.Catalog;

/// <summary>Порядок блоков экрана, каким его задал профиль точки.</summary>
public static class PosScreenBlocks
{
    /// <summary>
    /// Блоки в порядке раскладки: сперва те, что стоят в зонах (по порядку зон и места в зоне), потом остальные —
    /// как пришли. Без раскладки порядок не меняется.
    /// </summary>
    public static IReadOnlyList<string> Arrange(PosScreenView screen, IEnumerable<string> ids)
    {
        var list = ids.Distinct(StringComparer.Ordinal).ToList();
        if (screen.Resolved is not { } r) return list;
        var at = new Dictionary<string, int>(StringComparer.Ordinal);
        var n = 0;
        foreach (var zone in r.Zones.Values)
            foreach (var id in zone) at.TryAdd(id, n++);
        return list.Where(at.ContainsKey).OrderBy(id => at[id])
            .Concat(list.Where(id => !at.ContainsKey(id))).ToList();
    }
}
