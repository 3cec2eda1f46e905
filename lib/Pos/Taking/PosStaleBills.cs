using System.Globalization;
using Garvora.Core.Models;

namespace Garvora.Pos.Taking;

/// <summary>Брошенный счёт: открытый счёт точки старше порога, и сколько часов он открыт.</summary>
public sealed record PosStaleBill(OrderSummary Order, int Hours);

/// <summary>Счета, брошенные без оплаты и закрытия: открыты дольше порога (по последнему изменению).</summary>
public static class PosStaleBills
{
    private static readonly HashSet<string> Open = new(StringComparer.Ordinal) { "", "new", "open", "accepted", "cooking", "ready" };

    /// <summary>Открытые счета точки старше <paramref name="hours"/> часов, кроме счёта на экране; самый старый первым.</summary>
    public static IReadOnlyList<PosStaleBill> ForLocation(IEnumerable<OrderSummary> orders, string? locationId, int hours,
        long nowMs, string? currentOrderId)
    {
        if (locationId is null || hours <= 0) return [];
        var list = new List<PosStaleBill>();
        foreach (var o in orders)
        {
            if (o.LocationId != locationId || o.OrderId == currentOrderId || !Open.Contains(o.Status)) continue;
            if (!DateTimeOffset.TryParse(o.UpdatedAt ?? o.SessionStart, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at))
                continue;
            var age = (int)((nowMs - at.ToUnixTimeMilliseconds()) / 3_600_000);
            if (age >= hours) list.Add(new PosStaleBill(o, age));
        }
        return list.OrderByDescending(b => b.Hours).ToList();
    }

    /// <summary>Ключ набора счетов: скрытая плашка остаётся скрытой, пока набор тот же.</summary>
    public static string Key(IEnumerable<string> orderIds) => string.Join(",", orderIds.Order(StringComparer.Ordinal));

    public static bool Hidden(string? hiddenKey, IEnumerable<string> orderIds) => hiddenKey is not null && hiddenKey == Key(orderIds);

    /// <summary>Как назвать счёт: имя счёта (гость), стол, а без них — номер.</summary>
    public static string Label(OrderSummary o) =>
        o.CustomerName is { Length: > 0 } name ? name
        : o.QrCodeName is { Length: > 0 } table ? table
        : "#" + o.OrderNumber.ToString(CultureInfo.InvariantCulture);
}
