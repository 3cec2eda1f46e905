namespace Garvora.Pos.Money;

/// <summary>Суммы, введённые кассиром, в точности денежной единицы валюты.</summary>
public static class PosMoney
{
    /// <summary>Знаков после запятой у валюты: 0 для валют без копеек, иначе 2.</summary>
    public static int MinorDigits(string? currency) =>
        currency?.ToUpperInvariant() is "JPY" or "KRW" or "VND" or "CLP" or "ISK" or "UGX" or "XAF" or "XOF" ? 0 : 2;

    /// <summary>Сумма, округлённая до копеек валюты; отрицательная или нечисловая — ошибка ввода.</summary>
    public static double InMinor(double amount, string? currency)
    {
        if (double.IsNaN(amount) || double.IsInfinity(amount)) throw new PosValidationException("amount.invalid");
        if (amount < 0) throw new PosValidationException("amount.negative");
        return Math.Round(amount, MinorDigits(currency), MidpointRounding.AwayFromZero);
    }
}

/// <summary>Введённое значение не годится; <see cref="Exception.Message"/> — код или текст отказа.</summary>
public sealed class PosValidationException(string message) : Exception(message);
