namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
    /// <summary>Кем касса смотрит на вид точки: выбранный на ней для точки профиль и id устройства; null — по маршрутизации.</summary>
    public Func<string, (string? WorkspaceChoice, string? DeviceId)>? ViewDevice { get; set; }

    /// <summary>Вид точки под эту кассу: профиль по выбору и устройству, часть под вид устройства.</summary>
    private PosViewSettings ForThisDevice(string locationId, PosViewSettings view)
    {
        var (choice, device) = ViewDevice?.Invoke(locationId) ?? (null, null);
        return view.ForDevice(choice, device, _services.FormFactor);
    }

    /// <summary>
    /// Сверяет меню с часами: когда меню устарело (сменился период меню), оно перечитывается, и товары вне
    /// нового периода отмечаются заново.
    /// </summary>
    public void RefreshPriceDate()
    {
        if (_menu is not { FreshUntil: { } until } menu || until > DateTimeOffset.UtcNow) return;
        if (Taking.Value.Location?.Id is not { } id) return;
        // Одна перезагрузка на смену периода: пришедшее меню принесёт свою границу.
        _menu = menu with { FreshUntil = null };
        MenuLoad = LoadMenuAsync(id);
    }
}

public sealed partial class PosOrderController
{
    /// <summary>
    /// Знак на кнопке онлайн-заказов: сколько заказов точки ждут принятия (выделено), а без них — сколько ждут выдачи.
    /// </summary>
    public (int NewCount, bool Highlight) OnlineOrdersBadge(string? locationId)
    {
        var orders = Catalog.OmniOrders.OrdersForLocation(_services.Orders.Orders, locationId);
        var pending = orders.Count(o => Garvora.Orders.Logic.OrderAcceptance.IsPendingAcceptance(o.Status));
        return pending > 0 ? (pending, true) : (Catalog.OmniOrders.HandoffQueue(orders, locationId).Count, false);
    }
}
