/*
 * Holds the fourteen known allergen codes and gives each code an emoji and a name in Russian or
 * English. Normalize trims, lowercases and deduplicates a product's codes, and the lookups fall
 * back to a warning sign or to the code itself. AllergenNames.For picks the name table for EmojiOf
 * and Label.
 */
namespace Garvora.Pos.Catalog;

/// <summary>Аллергены товаров меню: коды, значки, названия.</summary>
public static class Allergens
{
    /// <summary>
    /// These codes are lowercase, matching Normalize's output, and serve as the keys of Emoji, Ru
    /// and En.
    /// </summary>
    public static readonly IReadOnlyList<string> Known =
        ["gluten", "crustaceans", "eggs", "fish", "peanuts", "soy", "milk", "nuts", "celery", "mustard", "sesame", "sulphites", "lupin", "molluscs"];

    /// <summary>
    /// Uses the default case-sensitive comparer, so lookups only match codes that are already
    /// lowercase.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Emoji = new Dictionary<string, string>
    {
        ["gluten"] = "🌾", ["crustaceans"] = "🦐", ["eggs"] = "🥚", ["fish"] = "🐟", ["peanuts"] = "🥜", ["soy"] = "🫘",
        ["milk"] = "🥛", ["nuts"] = "🌰", ["celery"] = "🥬", ["mustard"] = "🟡", ["sesame"] = "⚪", ["sulphites"] = "🍷",
        ["lupin"] = "🌼", ["molluscs"] = "🦪",
    };

    /// <summary>Коды товара строчными, без пустых и повторов; неизвестные коды остаются (их пишет меню).</summary>
    public static IReadOnlyList<string> Normalize(IEnumerable<string>? codes) =>
        (codes ?? []).Select(c => c.Trim().ToLowerInvariant()).Where(c => c.Length > 0).Distinct().ToList();

    /// <summary>
    /// An unknown code, or one not lowercased, such as "honey" or "Milk", gets "⚠".
    /// </summary>
    public static string EmojiOf(string code) => Emoji.GetValueOrDefault(code, "⚠");

    /// <summary>Название по таблице языка; без названия — сам код.</summary>
    public static string Label(string code, IReadOnlyDictionary<string, string> names) => names.GetValueOrDefault(code, code);
}

/// <summary>Названия аллергенов на языке кассы (русский; английский для "en").</summary>
public static class AllergenNames
{
    /// <summary>
    /// Used for a null locale and for any locale not starting with "en".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Ru = new Dictionary<string, string>
    {
        ["gluten"] = "Глютен", ["crustaceans"] = "Ракообразные", ["eggs"] = "Яйца", ["fish"] = "Рыба", ["peanuts"] = "Арахис",
        ["soy"] = "Соя", ["milk"] = "Молоко", ["nuts"] = "Орехи", ["celery"] = "Сельдерей", ["mustard"] = "Горчица",
        ["sesame"] = "Кунжут", ["sulphites"] = "Сульфиты", ["lupin"] = "Люпин", ["molluscs"] = "Моллюски",
    };

    /// <summary>
    /// Same keys as Ru.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> En = new Dictionary<string, string>
    {
        ["gluten"] = "Gluten", ["crustaceans"] = "Crustaceans", ["eggs"] = "Eggs", ["fish"] = "Fish", ["peanuts"] = "Peanuts",
        ["soy"] = "Soy", ["milk"] = "Milk", ["nuts"] = "Nuts", ["celery"] = "Celery", ["mustard"] = "Mustard",
        ["sesame"] = "Sesame", ["sulphites"] = "Sulphites", ["lupin"] = "Lupin", ["molluscs"] = "Molluscs",
    };

    /// <summary>
    /// "en", "EN-gb" and "english" all select En; for a null locale the comparison with true is
    /// false, so Ru is chosen.
    /// </summary>
    public static IReadOnlyDictionary<string, string> For(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;
}
