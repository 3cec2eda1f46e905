namespace Garvora.Core.Models;

/// <summary>
/// Краткая запись заказа из списка заказов точки: то, что показывают списки счетов, онлайн-заказов и зал.
/// Строки заказа сюда не входят — только их товары (<see cref="ItemIds"/>) для предпросмотра.
/// </summary>
public sealed record OrderSummary
{
    public string OrderId { get; init; } = "";
    /// <summary>Номер заказа в точке; 0 — номер ещё не выдан.</summary>
    public int OrderNumber { get; init; }
    public string LocationId { get; init; } = "";
    /// <summary>Статус заказа ("new", "open", "accepted", "ready", "paid", "cancelled", …).</summary>
    public string Status { get; init; } = "";
    /// <summary>"dine_in", "pickup" или "delivery".</summary>
    public string? OrderType { get; init; }
    /// <summary>Откуда заказ ("pos", "waiter", "web", "kiosk", …); "" — не указано.</summary>
    public string Source { get; init; } = "";
    public string? CustomerName { get; init; }
    public string? CustomerPhone { get; init; }
    /// <summary>Клиент чека кассы ({"phone", "name"}); null — без клиента.</summary>
    public System.Text.Json.Nodes.JsonObject? Customer { get; init; }
    /// <summary>Ручная скидка на чек ({"type", "value", "reason", "approvedBy"}); null — нет.</summary>
    public System.Text.Json.Nodes.JsonObject? Discount { get; init; }
    /// <summary>Код купона заказа; null — нет.</summary>
    public string? CouponCode { get; init; }
    /// <summary>Сколько сняли скидка на чек и купон вместе.</summary>
    public double DiscountAmount { get; init; }
    /// <summary>Адрес доставки; null — не доставка.</summary>
    public string? DeliveryAddress { get; init; }
    /// <summary>Доставка заказа ({"address", "addressId", "notes", "payMethod", "fee"}); null — не доставка.</summary>
    public System.Text.Json.Nodes.JsonObject? Delivery { get; init; }
    /// <summary>Время предзаказа, ISO 8601; null — как можно скорее.</summary>
    public string? ScheduledFor { get; init; }
    public double TotalAmount { get; init; }
    public bool HandedOver { get; init; }
    /// <summary>Товары заказа по порядку строк.</summary>
    public IReadOnlyList<string> ItemIds { get; init; } = [];
    /// <summary>Количества строк заказа по порядку (пусто — не известны).</summary>
    public IReadOnlyList<double> Quantities { get; init; } = [];
    public int? Guests { get; init; }
    /// <summary>Заметка к заказу; null — нет.</summary>
    public string? Notes { get; init; }
    /// <summary>Имя счёта (таб); null — нет.</summary>
    public string? TabName { get; init; }
    /// <summary>Аллергия гостя заказа; null — не отмечена.</summary>
    public Orders.GuestAllergy? GuestAllergy { get; init; }
    public string? WaiterName { get; init; }
    /// <summary>Учётная запись официанта, открывшего заказ; null — неизвестна.</summary>
    public string? WaiterSub { get; init; }
    /// <summary>Код стола (QR), к которому привязан заказ.</summary>
    public string? QrCode { get; init; }
    public string? QrCodeName { get; init; }
    public string? FrontDomain { get; init; }
    public bool WaiterCallActive { get; init; }
    /// <summary>Когда гость вызвал официанта, ISO 8601; null — не известно.</summary>
    public string? WaiterCallAt { get; init; }
    public string? UpdatedAt { get; init; }
    public string? SessionStart { get; init; }
    /// <summary>Отложен до этого дня (yyyy-MM-dd); null — не отложен.</summary>
    public string? LayawayUntil { get; init; }
}
