/*
 * Holds the ticket the register sends to the cloud and converts it to JSON with camelCase keys.
 * ToJson maps each property directly. Optional parts (allergy, customer, delivery, service fee,
 * age check) become nested objects, or JSON null when absent. Lines become an array of objects,
 * and their option names become a string array.
 */
using System.Text.Json.Nodes;
using Garvora.Orders.Taking;

namespace Garvora.Pos.Controller;

/// <summary>
/// Чек, который касса отправляет в облако: новый заказ (<see cref="OrderId"/> null) или строки к существующему.
/// Суммы — как их показал экран.
/// </summary>
public sealed record OrderTicket
{
    public string? OrderId { get; init; }
    public string LocationId { get; init; } = "";
    /// <summary>
    /// Defaults to "dine-in" when the caller does not set a type.
    /// </summary>
    public string OrderType { get; init; } = "dine-in";
    public string? TableCode { get; init; }
    public string? TableName { get; init; }
    public string? TabName { get; init; }
    public int? Guests { get; init; }
    public string? Notes { get; init; }
    public Garvora.Core.Orders.GuestAllergy? GuestAllergy { get; init; }
    /// <summary>Как подтверждён возраст покупателя для строк с возрастом; null — таких строк нет.</summary>
    public Garvora.Pos.Taking.AgeConfirmation? AgeCheck { get; init; }
    /// <summary>Клиент чека (телефон, имя); null — без клиента.</summary>
    public Garvora.Pos.Taking.PosTicketCustomer? Customer { get; init; }
    /// <summary>Код купона, погашенного для этого чека; его скидка — в <see cref="DiscountAmount"/>.</summary>
    public string? CouponCode { get; init; }
    /// <summary>Доставка (адрес, заметки, как платит гость, цена); null — чек не на доставку.</summary>
    public Garvora.Pos.Taking.PosDeliveryDetails? Delivery { get; init; }
    /// <summary>
    /// Written only inside the "delivery" object, so when Delivery is null this fee is not sent at
    /// all.
    /// </summary>
    public double DeliveryFee { get; init; }
    /// <summary>Сервисный сбор стола (процент или сумма); null — стол без сбора.</summary>
    public Garvora.Core.Models.OrderServiceFee? ServiceFee { get; init; }
    public IReadOnlyList<TicketLine> Lines { get; init; } = [];
    /// <summary>
    /// ToJson copies this object with DeepClone because a JsonNode can have only one parent.
    /// Attaching the same instance to a second parent would throw.
    /// </summary>
    public JsonObject? Discount { get; init; }
    public double Subtotal { get; init; }
    public double DiscountAmount { get; init; }
    public double Total { get; init; }
    public bool SendKitchen { get; init; }
    public bool Rush { get; init; }
    public string? StaffSub { get; init; }
    public string? StaffName { get; init; }
    /// <summary>
    /// Defaults to an empty string and is sent as-is. It is never dropped as null.
    /// </summary>
    public string StationId { get; init; } = "";

    /// <summary>
    /// Builds a new JsonObject on each call. Null properties are still written as keys with JSON
    /// null values rather than being left out. The age check time is converted to UTC and written
    /// in round-trip "O" format, so it ends with "Z".
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["orderId"] = OrderId,
        ["locationId"] = LocationId,
        ["orderType"] = OrderType,
        ["tableCode"] = TableCode,
        ["tableName"] = TableName,
        ["tabName"] = TabName,
        ["guests"] = Guests,
        ["notes"] = Notes,
        ["guestAllergy"] = GuestAllergy is { } a ? new JsonObject
        {
            ["codes"] = new JsonArray(a.Codes.Select(c => (JsonNode)JsonValue.Create(c)).ToArray()),
            ["note"] = a.Note,
        } : null,
        ["customer"] = Customer is { } c ? new JsonObject { ["phone"] = c.Phone, ["name"] = c.Name } : null,
        ["coupon"] = CouponCode,
        ["delivery"] = Delivery is { } dl ? new JsonObject
        {
            ["address"] = dl.Address, ["addressId"] = dl.AddressId, ["notes"] = dl.Notes, ["payMethod"] = dl.PayMethod,
            ["fee"] = DeliveryFee,
        } : null,
        ["serviceFee"] = ServiceFee is { } fee ? new JsonObject { ["type"] = fee.Type, ["value"] = fee.Value } : null,
        ["ageCheck"] = AgeCheck is { } age ? new JsonObject
        {
            ["method"] = age.Method,
            ["years"] = age.Years,
            ["at"] = age.At.UtcDateTime.ToString("O"),
        } : null,
        ["lines"] = new JsonArray(Lines.Select(l => (JsonNode)new JsonObject
        {
            // "held" is derived from the course: course 2 or higher gives true, and course 1 or
            // null gives false. Each line discount is deep-cloned for the same single-parent
            // reason as the ticket discount.
            ["lineId"] = l.LineId,
            ["itemId"] = l.ItemId,
            ["name"] = l.Name,
            ["quantity"] = l.Quantity,
            ["itemPrice"] = l.ItemPrice,
            ["variantId"] = l.VariantId,
            ["options"] = new JsonArray(l.OptionNames.Select(n => (JsonNode)JsonValue.Create(n)!).ToArray()),
            ["note"] = l.Note,
            ["serialNumber"] = l.SerialNumber,
            ["guestNo"] = l.GuestNo,
            ["course"] = l.Course,
            ["held"] = l.Course is > 1,
            ["discount"] = l.LineDiscount?.DeepClone(),
            ["lineTotal"] = l.LineTotal,
            ["providerSub"] = l.ProviderSub,
            ["sellerSub"] = l.SellerSub,
        }).ToArray()),
        ["discount"] = Discount?.DeepClone(),
        ["subtotal"] = Subtotal,
        ["discountAmount"] = DiscountAmount,
        ["total"] = Total,
        ["sendKitchen"] = SendKitchen,
        ["rush"] = Rush,
        ["staffSub"] = StaffSub,
        ["staffName"] = StaffName,
        ["stationId"] = StationId,
    };
}
