using Garvora.Core.Models;
using Garvora.Orders.Hall;

namespace Garvora.Orders.Logic;

// Статусы заказов в списках и вызовы официанта (зал, онлайн-заказы).
public static partial class OrderDisplay
{
    /// <summary>Вызов официанта считается живым полчаса с вызова (время не известно — с последнего изменения заказа).</summary>
    public const long WaiterCallTtlMs = 30 * 60_000L;

    /// <summary>Подпись статуса заказа; готовый заказ навынос — «ждёт выдачи». Неизвестный статус — как есть.</summary>
    public static string StatusLabel(OrdersText strings, string status, string? orderType) => status switch
    {
        "new" or "pending" => strings["StatusNew"],
        "open" or "accepted" or "cooking" or "preparing" => strings["StatusInProgress"],
        "ready" => orderType is "pickup" ? strings["StatusAwaitingPickup"] : strings["StatusReady"],
        "delivering" => strings["StatusDelivering"],
        "completed" or "served" => strings["StatusCompleted"],
        "cancelled" or "rejected" => strings["StatusCancelled"],
        "paid" => strings["StatusPaid"],
        _ => status,
    };

    /// <summary>Вызов официанта поднят на открытом счёте и не старше <see cref="WaiterCallTtlMs"/> (время неизвестно — живой).</summary>
    public static bool IsWaiterCallValid(long now, OrderSummary o) =>
        o.WaiterCallActive && HallLogic.IsOpenOrderStatus(o.Status)
        && (HallLogic.ParseIsoMillis(o.WaiterCallAt ?? o.UpdatedAt) is not { } at || now - at < WaiterCallTtlMs);
}

/// <summary>Вызов официанта гостем: причина ("bill", "help", …) и когда (мс Unix).</summary>
public sealed record WaiterCall(string? Reason, long? AtMs);

public static class WaiterCalls
{
    /// <summary>С какого момента гость ждёт: время вызова, иначе последнее изменение заказа.</summary>
    public static long? SinceMs(OrderSummary o, WaiterCall? call) => call?.AtMs ?? HallLogic.ParseIsoMillis(o.WaiterCallAt ?? o.UpdatedAt);

    /// <summary>Подпись причины из таблицы строк ("WaiterReason" + причина); без причины — пусто.</summary>
    public static string ReasonLabel(string? reason, OrdersText strings) =>
        string.IsNullOrWhiteSpace(reason) ? "" : strings["WaiterReason" + char.ToUpperInvariant(reason[0]) + reason[1..]];
}
