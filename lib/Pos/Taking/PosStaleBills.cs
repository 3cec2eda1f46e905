using System.Globalization;
using Garvora.Core.Models;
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
    public static IReadOnlyList<PosStaleBill> ForLocation(IReadOnlyList<OrderSummary> orders, string? locationId, double hours,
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
}
