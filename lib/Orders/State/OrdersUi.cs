using Garvora.Core.Models;

namespace Garvora.Orders.State;

/// <summary>
/// Заказы, как их видит касса: точки, открытые и онлайн-заказы, выбранная точка фильтра, ошибка последнего
/// обновления и заказы, которые ждут решения (принять или отклонить).
/// </summary>
public sealed partial record OrdersUi
{
    public IReadOnlyList<OrderSummary> Orders { get; init; } = [];
    public IReadOnlyList<LocationInfo> Locations { get; init; } = [];
    /// <summary>Точка, заказы которой показываются; null — все.</summary>
    public string? LocationFilter { get; init; }
    public string? Error { get; init; }
    public bool Loading { get; init; }
    /// <summary>Вызовы официанта по id заказа (причина и время), как их прислала лента заказов.</summary>
    public IReadOnlyDictionary<string, Logic.WaiterCall> WaiterCalls { get; init; } = new Dictionary<string, Logic.WaiterCall>();

    /// <summary>Онлайн-заказы, которые ещё не приняты.</summary>
    public IReadOnlyList<OrderSummary> AwaitingAcceptance =>
        Orders.Where(o => Logic.OrderAcceptance.IsPendingAcceptance(o.Status)).ToList();
}

/// <summary>Сообщение последнего действия над заказом (показывается один раз).</summary>
public sealed record DetailUi(string? Flash);

/// <summary>Кто сейчас работает с заказами: id сотрудника и имя (пишется в отмены и решения).</summary>
public sealed record CancelledBy(string Sub, string? Name);

/// <summary>Итог действия над заказом: успех или текст ошибки.</summary>
public sealed record OrderActionResult(bool Success, string? Error);
