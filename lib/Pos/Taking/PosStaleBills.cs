using System.Globalization;
using Garvora.Core.Models;
<<<<<<< HEAD
using Garvora.Orders.Hall;

namespace Garvora.Pos.Taking;

/// <summary>Брошенный счёт и сколько полных часов к нему не прикасались.</summary>
public sealed record PosStaleBill(OrderSummary Order, int Hours);

/// <summary>Брошенные счета точки: открытые, без изменений дольше порога; скрытие баннера до смены их списка.</summary>
public static class PosStaleBills
{
    /// <summary>
    /// Открытые счета точки, которые не менялись не меньше <paramref name="hours"/> часов (время — последнее изменение,
    /// иначе открытие), кроме счёта на экране; самый старый первым.
    /// </summary>
    public static IReadOnlyList<PosStaleBill> ForLocation(IReadOnlyList<OrderSummary> orders, string? locationId, int hours,
        long now, string? exceptOrderId) =>
        orders.Where(o => o.LocationId == locationId && o.OrderId != exceptOrderId && HallLogic.IsOpenOrderStatus(o.Status))
            .Select(o => (o, at: HallLogic.ParseIsoMillis(o.UpdatedAt) ?? HallLogic.ParseIsoMillis(o.SessionStart)))
            .Where(p => p.at is { } at && now - at >= hours * 3600_000L)
            .OrderBy(p => p.at)
            .Select(p => new PosStaleBill(p.o, (int)((now - p.at!.Value) / 3600_000L)))
            .ToList();

    /// <summary>Ключ списка счетов: один и тот же набор даёт один ключ.</summary>
    public static string Key(IEnumerable<string> ids) => string.Join("|", ids.Order(StringComparer.Ordinal));

    /// <summary>Баннер скрыт, пока список брошенных счетов тот же, что при скрытии.</summary>
    public static bool Hidden(string? hiddenKey, IEnumerable<string> ids) => hiddenKey is not null && hiddenKey == Key(ids);

    /// <summary>Как назвать счёт: стол, имя вкладки или номер.</summary>
    public static string Label(OrderSummary o) =>
        !string.IsNullOrWhiteSpace(o.QrCodeName) ? o.QrCodeName
        : !string.IsNullOrWhiteSpace(o.CustomerName) ? o.CustomerName
        : "#" + (o.OrderNumber > 0 ? o.OrderNumber.ToString(CultureInfo.InvariantCulture) : o.OrderId[..Math.Min(6, o.OrderId.Length)]);
=======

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
>>>>>>> taking2
}
