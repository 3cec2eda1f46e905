using System.Globalization;
using Garvora.Core.Models;

namespace Garvora.Orders.Hall;

/// <summary>Правила зала: какие заказы открыты, чем занят стол, когда бронь держит стол.</summary>
public static class HallLogic
{
    /// <summary>Бронь держит стол за час до начала.</summary>
    public const long ReserveAheadMs = 60 * 60_000L;

    /// <summary>Статусы, при которых заказ ещё за столом (не оплачен, не отменён, не выдан).</summary>
    public static bool IsOpenOrderStatus(string? status) =>
        status is "new" or "open" or "accepted" or "preparing" or "ready" or "served" or "billed";

    /// <summary>Заказ готов целиком: кухня отдала всё.</summary>
    public static bool IsOrderFullyReady(OrderSummary order) => order.Status == "ready";

    /// <summary>ISO 8601 в мс Unix; null — не разобрать.</summary>
    public static long? ParseIsoMillis(string? iso) =>
        DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t)
            ? t.ToUnixTimeMilliseconds()
            : null;

    /// <summary>Конец брони (мс); null — начало не разобрать.</summary>
    public static long? EndMs(Reservation r) => ParseIsoMillis(r.Start) is { } s ? s + r.DurationMinutes * 60_000L : null;

    /// <summary>
    /// Бронь держит стол в момент <paramref name="now"/>: она живая, уже началась или начнётся в пределах
    /// <see cref="ReserveAheadMs"/>, и ещё не кончилась. Гости за столом ("seated") держат его до конца брони.
    /// </summary>
    public static bool Holds(Reservation r, long now) =>
        r.IsLive && ParseIsoMillis(r.Start) is { } start
                 && start - now <= ReserveAheadMs && now < start + r.DurationMinutes * 60_000L;

    /// <summary>
    /// Статус каждого места с кодом стола: открытый заказ на коде — занят (или вызов, если гость зовёт
    /// официанта), иначе бронь, которая держит стол, иначе свободен. При нескольких заказах берётся последний.
    /// </summary>
    public static IEnumerable<TableStatusInfo> TableStatuses(LocationFloorPlan floorplan, IEnumerable<OrderSummary> openOrders,
        IEnumerable<Reservation> reservations, IReadOnlySet<string> openCallCodes, long now)
    {
        var byCode = openOrders.Where(o => !string.IsNullOrEmpty(o.QrCode))
            .GroupBy(o => o.QrCode!).ToDictionary(g => g.Key, g => g.Last());
        var holding = reservations.Where(r => !string.IsNullOrEmpty(r.CodeId) && Holds(r, now))
            .GroupBy(r => r.CodeId!)
            .ToDictionary(g => g.Key, g => g.OrderBy(r => ParseIsoMillis(r.Start)).First());
        foreach (var el in floorplan.Halls.SelectMany(h => h.Elements))
        {
            if (!el.IsBindable || string.IsNullOrEmpty(el.CodeId)) continue;
            var code = el.CodeId;
            if (byCode.TryGetValue(code, out var order))
                yield return new TableStatusInfo(el.Id, code,
                    openCallCodes.Contains(code) ? TableStatus.Called : TableStatus.Occupied, order.OrderId, null);
            else if (holding.TryGetValue(code, out var r))
                yield return new TableStatusInfo(el.Id, code, TableStatus.Reserved, null, r.Id);
            else
                yield return new TableStatusInfo(el.Id, code, TableStatus.Free, null, null);
        }
    }
}
