using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Orders.Logic;

namespace Garvora.Orders.Bill;

/// <summary>Стол, за который можно пересадить счёт; Busy — за ним открыт другой счёт.</summary>
public sealed record TransferCandidate(string CodeId, string Name, bool Busy);

/// <summary>Пересадка счёта за другой стол: куда можно и как назвать помеху.</summary>
public static class TransferLogic
{
    /// <summary>Столы точки счёта, кроме его собственного; занятые — с отметкой. По имени.</summary>
    public static IReadOnlyList<TransferCandidate> Candidates(OrderSummary order, IReadOnlyList<TableCode> tables, IReadOnlyList<OrderSummary> orders)
    {
        var busy = orders.Where(o => o.OrderId != order.OrderId && o.LocationId == order.LocationId
                                     && !string.IsNullOrEmpty(o.QrCode) && HallLogic.IsOpenOrderStatus(o.Status))
            .Select(o => o.QrCode!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return tables.Where(t => (t.LocationId.Length == 0 || t.LocationId == order.LocationId)
                                 && TableTransfer.Block(order, t.Id, t.LocationId) is not TransferBlock.SameTable)
            .Select(t => new TransferCandidate(t.Id, t.Name, busy.Contains(t.Id)))
            .OrderBy(c => c.Name, StringComparer.CurrentCulture)
            .ToList();
    }

    /// <summary>Ключ текста помехи в таблице строк кассы (после "Bill").</summary>
    public static string BlockKey(TransferBlock block) => "TransferBlocked" + block;
}
