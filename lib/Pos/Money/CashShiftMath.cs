using System.Globalization;

namespace Garvora.Pos.Money;

public enum DiscrepancyKind { Exact, Shortage, Overage }

/// <summary>Расхождение подсчёта с ожидаемым: вид и сумма без знака.</summary>
public sealed record CashDiscrepancy(DiscrepancyKind Kind, double Amount);

/// <summary>Счёт смены: ввод сумм, расхождение, чистые продажи.</summary>
public static class CashShiftMath
{
    /// <summary>Размен при открытии: 0 и больше.</summary>
    public static double? ParseOpeningFloat(string? text) => Parse(text) is { } v && v >= 0 ? v : null;

    /// <summary>Сумма движения: больше нуля.</summary>
    public static double? ParseMovementAmount(string? text) => Parse(text) is { } v && v > 0 ? v : null;

    /// <summary>Подсчитанные наличные: 0 и больше.</summary>
    public static double? ParseCountedCash(string? text) => Parse(text) is { } v && v >= 0 ? v : null;

    /// <summary>Подсчёт против ожидаемого; разница меньше полкопейки — точно.</summary>
    public static CashDiscrepancy Discrepancy(double counted, double expected)
    {
        var d = Math.Round(counted - expected, 2);
        return Math.Abs(d) < 0.005
            ? new CashDiscrepancy(DiscrepancyKind.Exact, 0)
            : new CashDiscrepancy(d < 0 ? DiscrepancyKind.Shortage : DiscrepancyKind.Overage, Math.Abs(d));
    }

    /// <summary>Ожидаемые наличные в ящике.</summary>
    public static double ExpectedCash(double openingFloat, double cashSales, double payIn, double payOut, double drops) =>
        Math.Round(openingFloat + cashSales + payIn - payOut - drops, 2);

    /// <summary>Продажи без начисленного сверху налога; без налога в отчёте — null.</summary>
    public static double? NetSales(CashReport r) => r.Tax is { } tax ? Math.Round(r.GrossSales - tax.Total, 2) : null;

    /// <summary>Деньги до копеек, половина — от нуля.</summary>
    public static double Round2(double v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>Сумма с экрана: пробелы разрядов убираются, запятая — десятичная; не больше двух знаков.</summary>
    private static double? Parse(string? text)
    {
        var s = (text ?? "").Replace(" ", "").Replace("\u00A0", "").Replace(',', '.');
        if (s.Length == 0 || !decimal.TryParse(s, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var v)) return null;
        return decimal.Round(v, 2) == v ? (double)v : null;
    }
}
