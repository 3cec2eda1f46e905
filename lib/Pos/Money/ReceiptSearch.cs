/*
 * Filters the receipt history by a ReceiptFilter. Filter turns the period into an inclusive
 * local-date range and trims the query and extra fields once, then keeps only receipts that pass
 * every condition that is set. PayMode maps a receipt's payment method to a string id, and both
 * the Pay condition and the PayModes choice list use it, so the two always agree. Periods and Id
 * give the period choices and their ids.
 */
using System.Globalization;

namespace Garvora.Pos.Money;

/// <summary>Период истории чеков.</summary>
public enum ReceiptPeriod
{
    All,
    Today,
    Yesterday,
    Week,
    Month,
    CustomRange,
}

/// <summary>Фильтр истории чеков: строка поиска, период, способ оплаты ("" — любой), стол, позиция, 4 цифры карты,
/// только со скидкой.</summary>
public sealed record ReceiptFilter
{
    public string Query { get; init; } = "";
    public ReceiptPeriod Period { get; init; } = ReceiptPeriod.All;
    public DateOnly? From { get; init; }
    public DateOnly? To { get; init; }
    public string Pay { get; init; } = "";
    public string Table { get; init; } = "";
    public string Item { get; init; } = "";
    public string Last4 { get; init; } = "";
    public bool Discount { get; init; }

    /// <summary>Сколько условий панели «Ещё» задано.</summary>
    public int ExtraCount =>
        (Pay.Length > 0 ? 1 : 0) + (Table.Trim().Length > 0 ? 1 : 0) + (Item.Trim().Length > 0 ? 1 : 0)
        + (Last4.Trim().Length > 0 ? 1 : 0) + (Discount ? 1 : 0);

    /// <summary>Задано хоть одно условие.</summary>
    public bool Active => Query.Trim().Length > 0 || Period != ReceiptPeriod.All || ExtraCount > 0;
}

/// <summary>Отбор чеков по <see cref="ReceiptFilter"/>.</summary>
public static class ReceiptSearch
{
    public static readonly IReadOnlyList<ReceiptPeriod> Periods =
        [ReceiptPeriod.All, ReceiptPeriod.Today, ReceiptPeriod.Yesterday, ReceiptPeriod.Week, ReceiptPeriod.Month, ReceiptPeriod.CustomRange];

    private static readonly string[] PayOrder = ["cash", "card", "giftcard", "debt", "other"];

    /// <summary>
    /// Any value not listed, All included, maps to "all".
    /// </summary>
    public static string Id(ReceiptPeriod p) => p switch
    {
        ReceiptPeriod.Today => "today",
        ReceiptPeriod.Yesterday => "yesterday",
        ReceiptPeriod.Week => "week",
        ReceiptPeriod.Month => "month",
        ReceiptPeriod.CustomRange => "custom",
        _ => "all",
    };

    /// <summary>
    /// Every other payment method maps to "other", so "debt" from PayOrder shows up in PayModes
    /// only when it is the current selection.
    /// </summary>
    public static string PayMode(Receipt r) => r.PayMethod switch
    {
        ReceiptPayMethod.Cash => "cash",
        ReceiptPayMethod.Card => "card",
        ReceiptPayMethod.Giftcard => "giftcard",
        _ => "other",
    };

    /// <summary>Способы оплаты, что есть в чеках (и выбранный, даже если чеков с ним больше нет).</summary>
    public static IReadOnlyList<string> PayModes(IReadOnlyList<Receipt> receipts, string current)
    {
        var present = receipts.Select(PayMode).ToHashSet(StringComparer.Ordinal);
        if (current.Length > 0) present.Add(current);
        // Known modes come first in PayOrder order, then any others sorted ordinally; e.g.
        // receipts paid by card and cash with current "debt" give cash, card, debt.
        return PayOrder.Where(present.Contains).Concat(present.Except(PayOrder).Order(StringComparer.Ordinal)).ToList();
    }

    public static IReadOnlyList<Receipt> Filter(IReadOnlyList<Receipt> all, ReceiptFilter f)
    {
        // With no condition set, the same list instance is returned, not a copy.
        if (!f.Active) return all;
        // Today comes from the local clock, to match the local-time conversion of IssuedAt below.
        var today = DateOnly.FromDateTime(DateTime.Now);
        // Both ends are inclusive: Week is today plus the six days before (7 days), Month is 30
        // days; a custom range with a missing end is open on that side.
        var (from, to) = f.Period switch
        {
            ReceiptPeriod.Today => (today, today),
            ReceiptPeriod.Yesterday => (today.AddDays(-1), today.AddDays(-1)),
            ReceiptPeriod.Week => (today.AddDays(-6), today),
            ReceiptPeriod.Month => (today.AddDays(-29), today),
            ReceiptPeriod.CustomRange => (f.From ?? DateOnly.MinValue, f.To ?? DateOnly.MaxValue),
            _ => (DateOnly.MinValue, DateOnly.MaxValue),
        };
        // Dropping a leading '#' lets "#123" match receipt number 123.
        var query = f.Query.Trim().TrimStart('#');
        // Сумма чека (возврата — по модулю): «1 234,50» и «1234.5» — одно и то же.
        double? amount = double.TryParse(string.Concat(query.Where(c => !char.IsWhiteSpace(c))).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var a) ? a : null;
        var table = f.Table.Trim();
        var item = f.Item.Trim();
        var last4 = f.Last4.Trim();
        return all.Where(r =>
        {
            if (f.Period != ReceiptPeriod.All)
            {
                // When a period is set, a receipt whose IssuedAt does not parse is dropped; under
                // All it is kept.
                if (!DateTimeOffset.TryParse(r.IssuedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)) return false;
                var day = DateOnly.FromDateTime(at.ToLocalTime().DateTime);
                if (day < from || day > to) return false;
            }
            // The query passes if any one test matches: the exact receipt number, the absolute
            // total within half a kopeck of the parsed amount, or a case-insensitive substring of
            // the order number, cashier name, table label or any item name.
            if (query.Length > 0
                && !r.Number.ToString(CultureInfo.InvariantCulture).Equals(query, StringComparison.Ordinal)
                && !(amount is { } sum && Math.Abs(Math.Abs(r.Total) - sum) < 0.005)
                && !Has(r.OrderNumber, query) && !Has(r.Cashier.Name, query) && !Has(r.TableLabel, query)
                && !r.Items.Any(i => Has(i.Name, query)))
                return false;
            if (f.Pay.Length > 0 && PayMode(r) != f.Pay) return false;
            if (table.Length > 0 && !Has(r.TableLabel, table)) return false;
            if (item.Length > 0 && !r.Items.Any(i => Has(i.Name, item))) return false;
            // The card digits must match exactly; a receipt with no CardLast4 is dropped.
            if (last4.Length > 0 && r.CardLast4 != last4) return false;
            if (f.Discount && r.Discount <= 0) return false;
            return true;
        }).ToList();
    }

    /// <summary>
    /// Null text never matches; the comparison uses the current culture and ignores case.
    /// </summary>
    private static bool Has(string? text, string part) => text?.Contains(part, StringComparison.CurrentCultureIgnoreCase) == true;
}
