using System.Net;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Pay;
using Garvora.Pos.Host;
using Garvora.Pos.Money;

namespace Garvora.Pos.Controller;

/// <summary>Оплата заказа не листом: сумма (0 — деньги уже пришли способом), способ, смена и её кассир, кто провёл.</summary>
public sealed record PosPayRequest(OrderSummary Order, double Amount, string Method, string? ShiftId, string? CashierSub, OperatorAudit? Audit);

/// <summary>QR-оплата счёта: валюта счёта и закрытие счёта, оплаченного онлайн.</summary>
public sealed partial class PosOrderController
{
    /// <summary>Валюта точки заказа: та же точка на экране — её валюта, иначе из списка точек.</summary>
    public string QrPayCurrency(OrderSummary order) =>
        Taking.Value.Location?.Id == order.LocationId && Taking.Value.Currency.Length > 0
            ? Taking.Value.Currency
            : _services.Orders.Locations.FirstOrDefault(l => l.Id == order.LocationId)?.Currency ?? Taking.Value.Currency;

    /// <summary>
    /// Записывает оплату на заказ в облаке ({ApiBase}/orders/{id}/payments); облако закрывает заказ, оплаченный целиком.
    /// Отказ облака (4xx) — <paramref name="onRefused"/> с его текстом; заказ закрыт — <paramref name="onDone"/>.
    /// Ответ — итог чека ККТ (null — ККТ нет).
    /// </summary>
    public async Task<FiscalSaleOutcome?> PayOrderAsync(PosPayRequest request, Action onDone, Action<string> onRefused, CancellationToken life)
    {
        var post = _services.Post ?? throw new HttpRequestException("нет облака");
        var order = request.Order;
        var canon = await LoadOrderForGateAsync(order.OrderId, life);
        // Оплата не листом кончается, как и листом: чек ККТ на то, что она платит, её способом.
        var fiscal = await OnlineSaleAsync(order, canon, request.Method, life);
        // Страница оплаты сама закрывает оплаченный счёт: второй записи не нужно.
        if (canon is not null && (string?)canon["status"] is "paid" or "closed")
        {
            if (Taking.Value.TargetOrder?.OrderId == order.OrderId) StartNewOrder(location: order.LocationId);
            onDone();
            return fiscal;
        }
        var payment = new JsonObject
        {
            ["method"] = request.Method, ["amount"] = request.Amount, ["tip"] = 0, ["discount"] = 0,
            ["shiftId"] = request.ShiftId, ["cashierSub"] = request.CashierSub, ["by"] = request.Audit?.Operator?.Sub,
        };
        JsonNode? saved;
        try
        {
            saved = await post.PostAsync("/orders/" + Uri.EscapeDataString(order.OrderId) + "/payments",
                new JsonObject
                {
                    ["locationId"] = order.LocationId, ["payments"] = new JsonArray(payment),
                    ["fiscal"] = fiscal is { Ok: true } f ? new JsonObject { ["number"] = f.Number, ["sign"] = f.Sign } : null,
                }, life);
        }
        catch (HttpRequestException e) when (e.StatusCode is { } code && (int)code is >= 400 and < 500)
        {
            onRefused(e.Message);
            return fiscal;
        }
        if ((string?)saved?["status"] is "paid" or "closed")
        {
            if (Taking.Value.TargetOrder?.OrderId == order.OrderId) StartNewOrder(location: order.LocationId);
            onDone();
        }
        return fiscal;
    }

    /// <summary>Продажа без чека ККТ: ждёт повтора, как с листа оплаты; null — не записывается.</summary>
    public Action<FiscalSaleRecord>? FiscalFailed { get; set; }

    /// <summary>Чек ККТ оплаты не листом; не пробит — продажа ждёт повтора (<see cref="FiscalFailed"/>). Нет ККТ — null.</summary>
    private async Task<FiscalSaleOutcome?> OnlineSaleAsync(OrderSummary order, JsonObject? canon, string method, CancellationToken ct)
    {
        if (_services.Fiscal is not { } channel) return null;
        var receipt = OnlineReceipt(order, canon, method);
        var fiscal = await channel.SaleAsync(order.LocationId, receipt, ct);
        if (!fiscal.Ok) FiscalFailed?.Invoke(new(order.OrderId, order.LocationId, receipt, fiscal.Error ?? "", DateTimeOffset.UtcNow));
        return fiscal;
    }

    /// <summary>
    /// Чек ККТ счёта, оплаченного онлайн: на деньги, что пришли онлайн (без чаевых), со строками заказа; аванс и доли,
    /// внесённые кассой раньше, пробиты своими чеками. Облако заказа не прочитано — на сумму счёта, без строк.
    /// </summary>
    private JsonObject OnlineReceipt(OrderSummary order, JsonObject? canon, string method)
    {
        var online = canon?["payments"] is JsonArray paid
            ? CashTender.Round2(paid.OfType<JsonObject>()
                .Where(p => p["refundedBy"] is null && QrPayFlow.IsOnline((string?)p["method"] ?? ""))
                .Sum(p => ((double?)p["amount"] ?? 0) - ((double?)p["tip"] ?? 0)))
            : order.TotalAmount;
        return new JsonObject
        {
            ["orderId"] = order.OrderId, ["orderNumber"] = order.OrderNumber, ["currency"] = QrPayCurrency(order), ["total"] = online,
            // Строки чека — заказ, как его хранит облако (название, количество, цена, сумма), как на чеке листа оплаты.
            ["items"] = new JsonArray((canon?["lines"] as JsonArray ?? []).OfType<JsonObject>()
                .Where(l => (string?)l["workflowStatus"] is not ("cancelled" or "rejected"))
                .Select(l => (JsonNode)new JsonObject
                {
                    ["name"] = (string?)l["name"], ["qty"] = (double?)l["quantity"], ["price"] = (double?)l["itemPrice"], ["sum"] = (double?)l["lineTotal"],
                }).ToArray()),
            ["payments"] = new JsonArray(new JsonObject { ["method"] = method, ["amount"] = online }),
        };
    }
}

public sealed partial class PosOrderController
{
    /// <summary>
    /// Заказ, как его хранит облако (канон), с его оплатами; нет облака или заказа — null. Оплата без id узнаётся по
    /// времени записи.
    /// </summary>
    public async Task<OrderFile?> FetchCanonAsync(OrderSummary order, CancellationToken ct)
    {
        if (await LoadOrderForGateAsync(order.OrderId, ct) is not { } canon) return null;
        var pay = new OrderPosPayment((long)Math.Round(((double?)canon["totalAmount"] ?? order.TotalAmount) * 100, MidpointRounding.AwayFromZero))
        {
            Partials = (canon["payments"] as JsonArray ?? []).OfType<JsonObject>().Where(p => p["refundedBy"] is null)
                .Select((p, i) => new OrderPartialPayment((string?)p["id"] ?? (string?)p["at"] ?? "#" + i, (string?)p["method"] ?? "",
                    (long)Math.Round((((double?)p["amount"] ?? 0) - ((double?)p["tip"] ?? 0)) * 100, MidpointRounding.AwayFromZero)))
                .ToList(),
        };
        return OrderFile.Parse(canon.ToJsonString()) with { PosPayment = pay };
    }
}

public sealed partial class PosOrderController
{
    /// <summary>Счёт заказа на языке кассы (для экрана покупателя), без второго языка бумаги.</summary>
    public Task<Garvora.Orders.Bill.TableBill?> TableBillAsync(OrderSummary order, CancellationToken ct) =>
        TableBillAsync(order, ct, new Garvora.Orders.Bill.ReceiptLangs(Taking.Value.Locale, null), Taking.Value.Locale);
}
