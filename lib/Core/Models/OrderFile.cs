using System.Text.Json.Nodes;

namespace Garvora.Core.Models;

/// <summary>Позиция файла заказа: товар, количество, сумма позиции, выбранные варианты (группа → вариант) и добавки.</summary>
public sealed record OrderFileItem
{
    public string ItemId { get; init; } = "";
    public string? ItemName { get; init; }
    public double Quantity { get; init; }
    public double TotalPrice { get; init; }
    public string? WorkflowStatus { get; init; }
    public IReadOnlyDictionary<string, string>? Variants { get; init; }
    public IReadOnlyList<string>? Addons { get; init; }
}

/// <summary>Сервисный сбор заказа: процент ("percentage") или сумма.</summary>
public sealed record OrderServiceFee(string Type, double Value);

/// <summary>Доставка заказа: её стоимость.</summary>
public sealed record OrderFileDelivery(double Fee);

/// <summary>
/// Файл заказа, как его хранит бакет заказов ({папка точки}/{id}.json): позиции (онлайн-заказ — items, заказ
/// кассы — lines), скидки, сервисный сбор, чаевые, доставка, валюта и способ оплаты.
/// </summary>
public sealed record OrderFile
{
    public string OrderId { get; init; } = "";
    public string? Status { get; init; }
    public IReadOnlyList<OrderFileItem> Items { get; init; } = [];
    public double? DiscountAmount { get; init; }
    public double? CouponDiscount { get; init; }
    public OrderServiceFee? ServiceFee { get; init; }
    public OrderFileDelivery? Delivery { get; init; }
    public double TipAmount { get; init; }
    public string? Currency { get; init; }
    public string? PaymentMethod { get; init; }
    /// <summary>Документ целиком (поля, которых нет выше).</summary>
    public JsonObject Json { get; init; } = new();

    public static OrderFile Parse(string text)
    {
        var o = JsonNode.Parse(text) as JsonObject ?? throw new InvalidDataException("файл заказа: не объект");
        var items = (o["items"] ?? o["lines"])?.AsArray() ?? [];
        return new OrderFile
        {
            OrderId = (string?)o["orderId"] ?? (string?)o["id"] ?? "",
            Status = (string?)o["status"],
            Items = items.OfType<JsonObject>().Select(i => new OrderFileItem
            {
                ItemId = (string?)i["itemId"] ?? "",
                ItemName = (string?)i["itemName"] ?? (string?)i["name"],
                Quantity = (double?)i["quantity"] ?? 0,
                TotalPrice = (double?)i["totalPrice"] ?? (double?)i["lineTotal"]
                    ?? ((double?)i["itemPrice"] ?? 0) * ((double?)i["quantity"] ?? 0),
                WorkflowStatus = (string?)i["workflowStatus"],
                Variants = i["variants"] is JsonObject v
                    ? v.Where(p => p.Value is JsonValue).ToDictionary(p => p.Key, p => (string?)p.Value ?? "")
                    : null,
                Addons = (i["addons"] as JsonArray)?.Select(n => (string?)n ?? "").Where(s => s.Length > 0).ToList(),
            }).ToList(),
            DiscountAmount = (double?)o["discountAmount"],
            CouponDiscount = (double?)o["couponDiscount"],
            ServiceFee = o["serviceFee"] is JsonObject fee
                ? new OrderServiceFee((string?)fee["type"] ?? "fixed", (double?)fee["value"] ?? 0)
                : null,
            Delivery = o["delivery"] is JsonObject d ? new OrderFileDelivery((double?)d["fee"] ?? 0) : null,
            TipAmount = (double?)o["tipAmount"] ?? 0,
            Currency = (string?)o["currency"],
            PaymentMethod = (string?)o["paymentMethod"],
            Json = o,
        };
    }
}
