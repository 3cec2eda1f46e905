/*
 * Builds modifier labels and group hints in English when the locale starts with "en", ignoring
 * case, and in Russian otherwise, including for a null locale. Label joins a prefix word to the
 * option name, and Hint describes how many options to choose and how many are free.
 */
using Garvora.Core.Orders;

namespace Garvora.Pos.Catalog;

/// <summary>Слова приставок модификаторов на языке кассы: «Двойной сыр», «Мало соли», «Без лука».</summary>
public static class ModifierPrefixWords
{
    private static bool En(string? locale) => locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Codes match case-sensitively; any other code, such as "half", is returned as given.
    /// </summary>
    public static string Word(string code, string? locale) => (code, En(locale)) switch
    {
        ("extra", false) => "Двойной",
        ("extra", true) => "Extra",
        ("light", false) => "Мало",
        ("light", true) => "Light",
        ("no", false) => "Без",
        ("no", true) => "No",
        _ => code,
    };

    /// <summary>Название опции с приставкой; без приставки — как есть.</summary>
    public static string Label(string name, string? prefix, string? locale) =>
        prefix is { Length: > 0 } p ? Word(p, locale) + " " + (En(locale) ? name : Lower(name)) : name;

    /// <summary>
    /// Lowercases only the first letter, using Russian casing rules: "Сыр" with prefix "extra" in
    /// Russian gives "Двойной сыр"; an empty name stays empty.
    /// </summary>
    private static string Lower(string s) => s.Length > 0 ? char.ToLower(s[0], System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) + s[1..] : s;
}

/// <summary>Подсказка группы модификаторов: сколько выбрать и сколько бесплатно.</summary>
public static class ModifierGroupHints
{
    public static string Hint(ModifierGroups.Bounds b, string? locale, int free)
    {
        var en = locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true;
        // The arms are checked in order, so (0, 0) gives "Up to 0" rather than "Choose 0"; (2, 2)
        // gives "Choose 2", and (1, 3) gives "From 1 to 3".
        var count = (b.Min, b.Max) switch
        {
            (0, null) => en ? "Any number" : "Сколько угодно",
            (0, { } max) => en ? $"Up to {max}" : $"До {max}",
            (var min, null) => en ? $"At least {min}" : $"Не меньше {min}",
            var (min, max) when min == max => en ? $"Choose {min}" : $"Выберите {min}",
            var (min, max) => en ? $"From {min} to {max}" : $"От {min} до {max}",
        };
        // The free count is added only when positive: bounds (0, 3) with one free give "До 3 · 1
        // бесплатно" in Russian.
        return free > 0 ? count + (en ? $" · {free} free" : $" · {free} бесплатно") : count;
    }
}
