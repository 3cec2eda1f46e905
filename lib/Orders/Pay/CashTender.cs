using System.Globalization;

namespace Garvora.Orders.Pay;

/// <summary>
/// Наличные от гостя: разбор введённой суммы, сдача и быстрые суммы. Пустое поле — без сдачи (ровно к оплате);
/// текст, который не читается как сумма (поле пропускает и «1000..»), — ничего не дали: денег не хватает.
/// </summary>
public static class CashTender
{
    /// <summary>Что дали и что вернуть. <see cref="Enough"/> — денег хватает на <c>due</c>.</summary>
    public sealed record Result(double Received, double Change, bool Enough);

    public static Result Resolve(string? text, double due)
    {
        due = Round2(due);
        if (string.IsNullOrWhiteSpace(text))
            return new Result(due, 0, true);
        var received = Parse(text) ?? 0;
        return new Result(received, Math.Max(0, Round2(received - due)), received >= due);
    }

    /// <summary>Сумма из поля: запятая или точка, пробелы между разрядами; не число или меньше нуля — null.</summary>
    public static double? Parse(string? text)
    {
        var t = (text ?? "").Trim().Replace(" ", "").Replace("\u00A0", "").Replace(',', '.');
        return t.Length > 0 && double.TryParse(t, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var v)
            ? Round2(v)
            : null;
    }

    /// <summary>Сумма в поле ввода: без разрядов, точка, без лишних нулей (1234.5, 1200).</summary>
    public static string PlainAmount(double v) => Round2(v).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Быстрые суммы: ровно к оплате, затем следующие круглые купюры выше неё (до четырёх разных).</summary>
    public static IReadOnlyList<double> QuickOptions(double due)
    {
        due = Round2(due);
        if (due <= 0) return [];
        var list = new List<double> { due };
        foreach (var step in new double[] { 10, 50, 100, 500, 1000, 5000 })
        {
            var up = Math.Ceiling(due / step) * step;
            if (up > due && !list.Contains(up)) list.Add(up);
            if (list.Count == 4) break;
        }
        return list;
    }

    internal static double Round2(double v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
