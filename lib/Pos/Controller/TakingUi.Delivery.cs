using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

/// <summary>Доставка чека: адрес, расчёт зоны и цена доставки для корзины.</summary>
public sealed partial record TakingUi
{
    /// <summary>Доставка чека; null — чек не на доставку.</summary>
    public PosDeliveryDetails? Delivery { get; init; }
    /// <summary>Последний расчёт доставки; null — не считали.</summary>
    public PosDeliveryQuote? DeliveryQuote { get; init; }

    public bool IsDeliveryTicket => OrderType == "delivery" && Delivery is not null;

    /// <summary>Расчёт сделан для другого адреса.</summary>
    public bool DeliveryStale => DeliveryQuote is { } q && Delivery is { } d && q.Address != d.Address.Trim();

    /// <summary>Точка считает доставку: включена, известны её координаты и есть зоны.</summary>
    public bool DeliveryCanQuote => IsDeliveryTicket
        && Location?.DeliveryConfig?.Delivery is { Enabled: true, Lat: not null, Lon: not null, Zones.Count: > 0 };

    /// <summary>Телефон гостя и адрес заданы (для чека не на доставку — всегда).</summary>
    public bool DeliveryValid => !IsDeliveryTicket
        || (PosCustomer.PhoneOk(Customer?.Phone) && Delivery!.Address.Trim().Length > 0);

    /// <summary>Сумма товаров, от которой считаются минимальный заказ и бесплатная доставка.</summary>
    private double DeliveryGoods => Subtotal - CheckDiscountAmount;

    /// <summary>
    /// Цена доставки по прайсу для этой корзины: цена зоны, 0 от порога бесплатной доставки; null — нет свежего
    /// расчёта или адрес вне зон.
    /// </summary>
    public double? DeliveryFeeForCart => DeliveryStale || DeliveryQuote is not { Fee: { } fee } q
        ? null
        : q.FreeFrom is { } free && DeliveryGoods >= free ? 0 : fee;

    /// <summary>Цена доставки в чеке: введённая кассиром, иначе по прайсу.</summary>
    public double DeliveryFeeAmount => IsDeliveryTicket ? Delivery!.ManualFee ?? DeliveryFeeForCart ?? 0 : 0;

    public PosDeliveryNotices DeliveryNotices => !IsDeliveryTicket || DeliveryStale || DeliveryQuote is not { } q
        ? PosDeliveryNotices.None
        : new PosDeliveryNotices(q.Fee is null,
            q.MinOrder is { } min && DeliveryGoods < min ? min : null,
            q.Fee is > 0 && q.FreeFrom is { } free && DeliveryGoods >= free ? free : null);
}
