/*
 * Holds the localized strings for the menu search hint, with {name}-style placeholders filled by
 * Fill. ForLocale returns one of two shared instances chosen by the locale prefix.
 */
namespace Garvora.Pos.Catalog;

/// <summary>Тексты подсказки поиска по меню (русский; английский для "en"). Подстановки — {имя}.</summary>
public sealed record PosCatalogSearchTexts
{
    /// <summary>{q}</summary>
    public string Nothing { get; init; } = "";
    /// <summary>{n}</summary>
    public string Found { get; init; } = "";
    /// <summary>{name}</summary>
    public string EnterAdds { get; init; } = "";
    /// <summary>{name}, {qty}</summary>
    public string Added { get; init; } = "";
    /// <summary>Подсказка в поле поиска: блюда и товары (магазин).</summary>
    public string PlaceholderDishes { get; init; } = "";
    /// <summary>
    /// Shown in the search field for the shop (goods) variant of the menu.
    /// </summary>
    public string PlaceholderGoods { get; init; } = "";

    /// <summary>
    /// Ordinal replace of each {name}: Fill(Found, "n", "3") gives "Found: 3" in English.
    /// </summary>
    public static string Fill(string template, string name, string value) =>
        template.Replace("{" + name + "}", value, StringComparison.Ordinal);

    /// <summary>
    /// Locales starting with "en", case-insensitive, get English; null and all others get Russian.
    /// The same instance is returned on every call.
    /// </summary>
    public static PosCatalogSearchTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    /// <summary>
    /// Russian texts. Nothing gets {q}, Found gets {n}, EnterAdds gets {name}, and Added gets
    /// {name} and {qty}.
    /// </summary>
    private static readonly PosCatalogSearchTexts Ru = new()
    {
        Nothing = "По «{q}» ничего не нашлось",
        Found = "Нашлось: {n}",
        EnterAdds = "Enter — {name}",
        Added = "Добавлено: {name} × {qty}",
        PlaceholderDishes = "Поиск блюда или кода",
        PlaceholderGoods = "Поиск товара, кода или штрихкода",
    };

    /// <summary>
    /// English texts with the same placeholders as the Russian set.
    /// </summary>
    private static readonly PosCatalogSearchTexts En = new()
    {
        Nothing = "Nothing found for “{q}”",
        Found = "Found: {n}",
        EnterAdds = "Enter adds {name}",
        Added = "Added: {name} × {qty}",
        PlaceholderDishes = "Search a dish or code",
        PlaceholderGoods = "Search an item, code or barcode",
    };
}
