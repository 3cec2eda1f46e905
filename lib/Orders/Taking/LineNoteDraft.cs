namespace Garvora.Orders.Taking;

/// <summary>
/// Заметка строки в правке: выбранные готовые пометки и свободный текст. В строке хранится одной строкой:
/// пометки в порядке списка через запятую, затем свободный текст («Без лука, Острое, подать позже»).
/// </summary>
public sealed record LineNoteDraft(IReadOnlyList<string> Selected, string Free)
{
    /// <summary>Разбирает заметку: ведущие части, совпавшие с готовыми пометками, — выбор; остальное — текст.</summary>
    public static LineNoteDraft Parse(string? note, IReadOnlyList<string> presets)
    {
        var parts = (note ?? "").Split(',', StringSplitOptions.TrimEntries).ToList();
        var selected = new List<string>();
        while (parts.Count > 0 && presets.Contains(parts[0]) && !selected.Contains(parts[0]))
        {
            selected.Add(parts[0]);
            parts.RemoveAt(0);
        }
        return new LineNoteDraft(selected, string.Join(", ", parts).Trim());
    }

    public LineNoteDraft Toggle(string preset) =>
        this with { Selected = Selected.Contains(preset) ? Selected.Where(p => p != preset).ToList() : [.. Selected, preset] };

    /// <summary>Заметка одной строкой; пометки — в порядке списка.</summary>
    public string Compose(IReadOnlyList<string> presets) =>
        string.Join(", ", presets.Where(Selected.Contains).Append(Free.Trim()).Where(s => s.Length > 0));
}
