/*
 * Renders a register Receipt as a list of print lines. The order is an optional copy mark, the
 * title, the issue time, the cashier and table, a rule, then each item with its options and an
 * amount line. After a second rule come the money adjustments and a bold total.
 */
using System.Globalization;
using Garvora.Pos.Money;
using Garvora.Pos.Print;

namespace Garvora.Pos.Paper;

/// <summary>Чек реестра на бумаге: шапка (номер, время, кассир, стол), позиции с количеством и суммой, скидка, сборы, чаевые, пожертвование, округление наличных, итог.</summary>
public static class ReceiptPaper
{
    public static PrintDocument Of(Receipt r, string currency, PrecheckTexts t, bool copy)
    {
        var lines = new List<PrintLine>();
        if (copy) lines.Add(PrintLine.Of(t.Copy, "center", true));
        lines.Add(PrintLine.Of($"{(r.Type == "refund" ? t.Refund : t.Receipt)} #{r.Number}", "center", true));
        // IssuedAt is parsed as a round-trip timestamp and printed in local time. Text that does
        // not parse is printed exactly as stored.
        var at = DateTimeOffset.TryParse(r.IssuedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var issued)
            ? issued.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)
            : r.IssuedAt;
        lines.Add(PrintLine.Of(at, "center"));
        if (!string.IsNullOrWhiteSpace(r.Cashier.Name)) lines.Add(PrintLine.Of($"{t.Cashier}: {r.Cashier.Name}"));
        if (!string.IsNullOrWhiteSpace(r.TableLabel)) lines.Add(PrintLine.Of($"{t.Table}: {r.TableLabel}"));
        lines.Add(PrintLine.Rule);
        foreach (var item in r.Items)
        {
            lines.Add(PrintLine.Of(item.Name));
            if (!string.IsNullOrWhiteSpace(item.Options)) lines.Add(PrintLine.Of("  " + item.Options));
            lines.Add(PrintLine.Cols($"  {Num(item.Qty)} x {Num(item.UnitPrice)}", Num(item.LineTotal)));
        }
        lines.Add(PrintLine.Rule);
        // The subtotal appears only when a discount or fee sits between it and the total.
        if (r.Discount > 0 || r.ServiceFee > 0 || r.DeliveryFee > 0) lines.Add(PrintLine.Cols(t.Subtotal, Num(r.Subtotal)));
        if (r.Discount > 0) lines.Add(PrintLine.Cols(t.Discount, "-" + Num(r.Discount)));
        if (r.ServiceFee > 0) lines.Add(PrintLine.Cols(t.Service, Num(r.ServiceFee)));
        if (r.DeliveryFee > 0) lines.Add(PrintLine.Cols(t.Delivery, Num(r.DeliveryFee)));
        if (r.Tip > 0) lines.Add(PrintLine.Cols(t.Tip, Num(r.Tip)));
        if (r.Donation > 0) lines.Add(PrintLine.Cols(t.Donation, Num(r.Donation)));
        // Rounding is printed whenever it is non-zero, whether positive or negative, with its sign
        // formatted by PosCashRounding.Signed.
        if (r.Rounding != 0) lines.Add(PrintLine.Cols(t.Rounding, PosCashRounding.Signed(r.Rounding, Num)));
        // The receipt's own currency wins, and the currency argument is used only when that is
        // null.
        lines.Add(PrintLine.Cols(t.Total, $"{Num(r.Total)} {r.Currency ?? currency}", true));
        return new PrintDocument(null, lines);
    }

    /// <summary>
    /// Whole values print without decimals and others with two, with a dot separator in every
    /// culture. For example, 3 gives "3" and 2.5 gives "2.50".
    /// </summary>
    private static string Num(double v) => v.ToString(v == Math.Floor(v) ? "0" : "0.00", CultureInfo.InvariantCulture);
}
