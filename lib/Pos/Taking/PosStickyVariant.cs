namespace Garvora.Pos.Taking;

/// <summary>Вариант, который «прилипает» к следующим товарам (размер, объём): ключ — его название без регистра.</summary>
public sealed partial record PosStickyChoice
{
    public string Text { get; init; } = "";
    public string Key => PosStickyVariant.Label(Text).ToLowerInvariant();
}

/// <summary>Правила липкого варианта: названия сравниваются без регистра и лишних пробелов.</summary>
public static class PosStickyVariant
{
    public static string Label(string? text) =>
        string.Join(' ', (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    public static string Label(IEnumerable<string> texts) => string.Join(" + ", texts.Select(Label).Where(t => t.Length > 0));

    public static string Label(IEnumerable<PosStickyChoice> choices) => Label(choices.Select(c => c.Text));

    public static bool Same(PosStickyChoice a, PosStickyChoice b) => string.Equals(a.Key, b.Key, StringComparison.Ordinal);

    /// <summary>Набор годится: не пуст, без пустых и повторов.</summary>
    public static bool Valid(IReadOnlyList<PosStickyChoice> choices) =>
        choices.Count > 0 && choices.All(c => c.Key.Length > 0) && choices.Select(c => c.Key).Distinct().Count() == choices.Count;

    /// <summary>Свой вариант из поля; null — пустой.</summary>
    public static PosStickyChoice? Custom(string? text) => Label(text) is { Length: > 0 } t ? new PosStickyChoice { Text = t } : null;

    /// <summary>Выбранный снимается, невыбранный добавляется.</summary>
    public static IReadOnlyList<PosStickyChoice> Toggle(IReadOnlyList<PosStickyChoice> picked, PosStickyChoice c) =>
        picked.Any(p => Same(p, c)) ? picked.Where(p => !Same(p, c)).ToList() : [.. picked, c];
}
