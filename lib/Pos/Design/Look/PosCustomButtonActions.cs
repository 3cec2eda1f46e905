namespace Garvora.Pos.Design.Look;

/// Вид своих кнопок на экране продажи.
public static partial class PosCustomButtonActions
{
    /// Значок кнопки-блюда по виду заведения.
    public static string ItemIcon(string? businessType) => businessType?.ToLowerInvariant() switch
    {
        "coffee" or "cafe" or "coffee-shop" => "coffee",
        "bar" or "pub" => "wine",
        "retail" or "shop" or "store" => "shopping-bag",
        "bakery" => "croissant",
        _ => "utensils",
    };
}
