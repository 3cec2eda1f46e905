namespace Garvora.Pos.App.Design.Inspector;

/// Значок и слова, по которым его находят.
public sealed record PosDesignIconEntry(string Name, string Words);

/// <summary>
/// Поиск значка по словам: каждое слово запроса должно найтись в словах значка. Сначала значки,
/// чьё имя начинается с запроса, затем содержащие его в имени, затем остальные; пустой запрос — все.
/// </summary>
public static class PosDesignIconSearch
{
    public static IReadOnlyList<string> Find(string query, IReadOnlyList<PosDesignIconEntry> all)
    {
        var q = query.Trim().ToLowerInvariant();
        if (q.Length == 0) return all.Select(e => e.Name).ToList();
        var words = q.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return all.Where(e => words.All(w => e.Words.Contains(w, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(e => e.Name.StartsWith(q, StringComparison.Ordinal) ? 0 : e.Name.Contains(q, StringComparison.Ordinal) ? 1 : 2)
            .Select(e => e.Name).ToList();
    }
}
