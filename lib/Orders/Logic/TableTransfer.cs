using Garvora.Core.Models;
using Garvora.Orders.Hall;

namespace Garvora.Orders.Logic;

/// <summary>Почему счёт нельзя пересадить за стол.</summary>
public enum TransferBlock
{
    /// <summary>Счёт уже за этим столом.</summary>
    SameTable,
    /// <summary>Счёт закрыт (оплачен, отменён, выдан).</summary>
    Closed,
    /// <summary>Стол другой точки.</summary>
    OtherLocation,
}

public static class TableTransfer
{
    /// <summary>Причина, по которой пересадка не пройдёт; null — помех нет.</summary>
    public static TransferBlock? Block(OrderSummary order, string tableId, string? tableLocationId) =>
        string.Equals(order.QrCode, tableId, StringComparison.OrdinalIgnoreCase) ? TransferBlock.SameTable
        : !HallLogic.IsOpenOrderStatus(order.Status) ? TransferBlock.Closed
        : !string.IsNullOrEmpty(tableLocationId) && tableLocationId != order.LocationId ? TransferBlock.OtherLocation
        : null;
}
