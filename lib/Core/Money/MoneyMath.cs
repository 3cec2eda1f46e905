namespace Garvora.Core.Money;

/// <summary>
/// Денежная арифметика чека: суммы хранятся в double с точностью до копейки (цента); половина округляется от нуля,
/// как на кассовом чеке (0.125 → 0.13, −0.125 → −0.13).
/// </summary>
public static class MoneyMath
{
    /// <summary>Сумма, округлённая до копеек.</summary>
    public static double Round(double amount) => Math.Round(amount, 2, MidpointRounding.AwayFromZero);

    /// <summary>Процент от суммы (процент ограничен 0..100), до копеек.</summary>
    public static double Percent(double amount, double percent) => Round(amount * Math.Clamp(percent, 0, 100) / 100);
}
