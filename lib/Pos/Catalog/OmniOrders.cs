using Garvora.Core.Models;
using Garvora.Orders.Logic;

namespace Garvora.Pos.Catalog;

/// <summary>
/// Онлайн-заказы и заказы навынос точки: оплата и возврат по статусу, кого можно выдать, очередь выдачи, поиск.
/// </summary>
public static class OmniOrders
{
    public static bool IsRefunded(OrderSummary o) => o.Status is "refunded";

    public static bool IsPaid(OrderSummary o) => o.Status is "paid" or "completed" or "refunded";

    /// <summary>Выдать можно заказ навынос или с доставкой, который принят, не выдан, не отменён и не возвращён.</summary>
    public static bool CanHandOver(OrderSummary o) =>
        o.OrderType is "pickup" or "delivery" && !o.HandedOver
        && !OrderAcceptance.IsPendingAcceptance(o.Status)
        && o.Status is not ("cancelled" or "rejected" or "refunded" or "merged");

    /// <summary>Заказы точки (все точки, когда id не дан), новые сверху; счета зала самой кассы сюда не входят.</summary>
    public static IReadOnlyList<OrderSummary> OrdersForLocation(IEnumerable<OrderSummary> orders, string? locationId) =>
        orders.Where(o => (locationId is null || o.LocationId == locationId) && !IsOwnHallBill(o))
            .DistinctBy(o => o.OrderId)
            .OrderByDescending(o => o.SessionStart ?? "", StringComparer.Ordinal)
            .ThenByDescending(o => o.OrderNumber)
            .ToList();

    /// <summary>Очередь выдачи: заказы точки, которые можно выдать, готовые первыми, затем к ближайшему времени.</summary>
    public static IReadOnlyList<OrderSummary> HandoffQueue(IEnumerable<OrderSummary> orders, string? locationId) =>
        OrdersForLocation(orders, locationId).Where(CanHandOver)
            .OrderBy(o => o.Status == "ready" ? 0 : 1)
            .ThenBy(o => o.ScheduledFor ?? o.SessionStart ?? "", StringComparer.Ordinal)
            .ToList();

    /// <summary>Счёт зала, открытый кассой или официантом: не навынос и не доставка.</summary>
    private static bool IsOwnHallBill(OrderSummary o) => o.Source is "pos" or "waiter" && o.OrderType is not ("pickup" or "delivery");

    /// <summary>Поиск по номеру, имени гостя и id заказа, без учёта регистра.</summary>
    public static IEnumerable<OrderSummary> Search(IEnumerable<OrderSummary> orders, string query)
    {
        var q = query.Trim().TrimStart('#');
        if (q.Length == 0) return orders;
        return orders.Where(o => o.OrderNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) == q
                                 || o.CustomerName?.Contains(q, StringComparison.CurrentCultureIgnoreCase) == true
                                 || o.OrderId.StartsWith(q, StringComparison.OrdinalIgnoreCase));
    }
}
