using System.Globalization;

namespace Garvora.Pos.Scale;

/// <summary>Ручной ввод веса в килограммах и его показ.</summary>
public static class PosWeighInput
{
    /// <summary>Вес для поля ввода: 0.25 → «0.25», 1 → «1».</summary>
    public static string TextOf(double kg) => kg.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Показ граммов в килограммах: 250 → «0.250 kg».</summary>
    public static string Display(int grams) => (grams / 1000d).ToString("0.000", CultureInfo.InvariantCulture) + " kg";

    /// <summary>Сумма за вес, до копеек.</summary>
    public static double Total(double kg, double pricePerKg) => Math.Round(kg * pricePerKg, 2, MidpointRounding.AwayFromZero);

    /// <summary>Килограммы из поля (точка или запятая); пусто, не число или не больше нуля — null.</summary>
    public static double? ParseKg(string? text)
        => double.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var kg) && kg > 0
            ? kg
            : null;

    /// <summary>Клавиша экранной клавиатуры: цифра, «dot» или «back»; больше трёх знаков после точки нет.</summary>
    public static string Press(string text, string key)
    {
        var dot = text.IndexOf('.');
        return key switch
        {
            "back" => text.Length > 0 ? text[..^1] : text,
            "dot" => dot >= 0 ? text : (text.Length == 0 ? "0." : text + "."),
            _ when dot >= 0 && text.Length - dot > 3 => text,
            _ when text == "0" => key,
            _ => text + key,
        };
    }
}
