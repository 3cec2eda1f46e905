using Garvora.Orders.Pay;

namespace Garvora.Pos.Money;

/// <summary>Округление суммы наличными до шага (мелочь не в ходу): к ближайшему или только вниз.</summary>
public static class PosCashRounding
{
    /// <summary>Шаг округления и «только вниз».</summary>
    public sealed record Rule(double Step, bool DownOnly);

    /// <summary>На сколько изменится сумма наличными (со знаком); без шага — 0.</summary>
    public static double Of(double due, Rule rule)
    {
        if (rule.Step <= 0) return 0;
        var steps = due / rule.Step;
        var rounded = (rule.DownOnly ? Math.Floor(steps + 1e-9) : Math.Round(steps, MidpointRounding.AwayFromZero)) * rule.Step;
        return CashTender.Round2(rounded - due);
    }

    /// <summary>«+0,03» или «−0,02» — сумма ценой со знаком.</summary>
    public static string Signed(double rounding, Func<double, string> price) =>
        (rounding < 0 ? "−" : "+") + price(Math.Abs(rounding));
}
