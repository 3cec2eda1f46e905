namespace Garvora.Core.Orders;

/// <summary>Аллергия гостя заказа: коды аллергенов и заметка.</summary>
public sealed record GuestAllergy(IReadOnlyList<string> Codes, string Note);

/// <summary>Аллергии гостя: известные коды, приведение к виду для заказа, сравнение.</summary>
public static class GuestAllergies
{
    /// <summary>Аллергены, которые отмечает касса (14 основных пищевых аллергенов), в порядке показа.</summary>
    public static IReadOnlyList<string> Codes => Allergens.Known;

    /// <summary>Только известные коды, без повторов, в порядке <see cref="Codes"/>; заметка без пробелов по краям, не
    /// длиннее 120. Ни кодов, ни заметки — null.</summary>
    public static GuestAllergy? Normalize(GuestAllergy? value)
    {
        if (value is null) return null;
        var codes = Codes.Where(c => value.Codes.Contains(c, StringComparer.OrdinalIgnoreCase)).ToList();
        var note = (value.Note ?? "").Trim();
        if (note.Length > 120) note = note[..120];
        return codes.Count == 0 && note.Length == 0 ? null : new GuestAllergy(codes, note);
    }

    public static bool Same(GuestAllergy? a, GuestAllergy? b)
    {
        a = Normalize(a);
        b = Normalize(b);
        return a is null ? b is null : b is not null && a.Note == b.Note && a.Codes.SequenceEqual(b.Codes);
    }

    public static IReadOnlyList<string> Toggle(IReadOnlyList<string> codes, string code) =>
        codes.Contains(code) ? codes.Where(c => c != code).ToList() : [.. codes, code];
}

/// <summary>Аллергены товаров меню: коды, значки, названия.</summary>
public static class Allergens
{
    public static readonly IReadOnlyList<string> Known =
        ["gluten", "crustaceans", "eggs", "fish", "peanuts", "soy", "milk", "nuts", "celery", "mustard", "sesame", "sulphites", "lupin", "molluscs"];

    private static readonly IReadOnlyDictionary<string, string> Emoji = new Dictionary<string, string>
    {
        ["gluten"] = "🌾", ["crustaceans"] = "🦐", ["eggs"] = "🥚", ["fish"] = "🐟", ["peanuts"] = "🥜", ["soy"] = "🫘",
        ["milk"] = "🥛", ["nuts"] = "🌰", ["celery"] = "🥬", ["mustard"] = "🟡", ["sesame"] = "⚪", ["sulphites"] = "🍷",
        ["lupin"] = "🌼", ["molluscs"] = "🦪",
    };

    /// <summary>Коды товара строчными, без пустых и повторов; неизвестные коды остаются (их пишет меню).</summary>
    public static IReadOnlyList<string> Normalize(IEnumerable<string>? codes) =>
        (codes ?? []).Select(c => c.Trim().ToLowerInvariant()).Where(c => c.Length > 0).Distinct().ToList();

    public static string EmojiOf(string code) => Emoji.GetValueOrDefault(code, "⚠");

    /// <summary>Название по таблице языка; без названия — сам код.</summary>
    public static string Label(string code, IReadOnlyDictionary<string, string> names) => names.GetValueOrDefault(code, code);
}

/// <summary>Названия аллергенов на языке кассы (русский; английский для "en").</summary>
public static class AllergenNames
{
    private static readonly IReadOnlyDictionary<string, string> Ru = new Dictionary<string, string>
    {
        ["gluten"] = "Глютен", ["crustaceans"] = "Ракообразные", ["eggs"] = "Яйца", ["fish"] = "Рыба", ["peanuts"] = "Арахис",
        ["soy"] = "Соя", ["milk"] = "Молоко", ["nuts"] = "Орехи", ["celery"] = "Сельдерей", ["mustard"] = "Горчица",
        ["sesame"] = "Кунжут", ["sulphites"] = "Сульфиты", ["lupin"] = "Люпин", ["molluscs"] = "Моллюски",
    };

    private static readonly IReadOnlyDictionary<string, string> En = new Dictionary<string, string>
    {
        ["gluten"] = "Gluten", ["crustaceans"] = "Crustaceans", ["eggs"] = "Eggs", ["fish"] = "Fish", ["peanuts"] = "Peanuts",
        ["soy"] = "Soy", ["milk"] = "Milk", ["nuts"] = "Nuts", ["celery"] = "Celery", ["mustard"] = "Mustard",
        ["sesame"] = "Sesame", ["sulphites"] = "Sulphites", ["lupin"] = "Lupin", ["molluscs"] = "Molluscs",
    };

    public static IReadOnlyDictionary<string, string> For(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;
}
