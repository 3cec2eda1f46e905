namespace Garvora.Pos.Money;

/// <summary>Строка отчёта смены об округлении наличных или пожертвованиях; Fund — строка отдельного фонда.</summary>
public sealed record CashRoundingRow(string Label, string Value, bool Fund);

/// <summary>Строки округления наличных и пожертвований в отчёте смены: округление первым, затем пожертвования.</summary>
public static class CashRoundingReport
{
    public static IReadOnlyList<CashRoundingRow> Rows(CashReport r, string roundingLabel, string donationsLabel, Func<double, string> price)
    {
        var rows = new List<CashRoundingRow>();
        if (r.CashRounding is { Count: > 0 } rounding)
            rows.Add(new CashRoundingRow($"{roundingLabel} ({rounding.Count})", price(rounding.Total), false));
        if (r.Donations is { Count: > 0 } donations)
            rows.Add(new CashRoundingRow($"{donationsLabel} ({donations.Count})", price(donations.Total), false));
        return rows;
    }
}
