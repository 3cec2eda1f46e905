namespace Garvora.Pos.Money.FreePrice;

/// <summary>Маркировка товаров (Честный знак): в России товар по скану кода продают только с его карточкой.</summary>
public static class RuMarking
{
    public static bool IsRuMarkingCountry(string? country) => string.Equals(country?.Trim(), "RU", StringComparison.OrdinalIgnoreCase);
}
