using System.Net;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Pay;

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
    /// </summary>
    public async Task PayOrderAsync(PosPayRequest request, Action onDone, Action<string> onRefused, CancellationToken life)
    {
        var post = _services.Post ?? throw new HttpRequestException("нет облака");
        var order = request.Order;
        var payment = new JsonObject
        {
            ["method"] = request.Method, ["amount"] = request.Amount, ["tip"] = 0, ["discount"] = 0,
            ["shiftId"] = request.ShiftId, ["cashierSub"] = request.CashierSub, ["by"] = request.Audit?.Operator?.Sub,
        };
        JsonNode? saved;
        try
        {
            saved = await post.PostAsync("/orders/" + Uri.EscapeDataString(order.OrderId) + "/payments",
                new JsonObject { ["locationId"] = order.LocationId, ["payments"] = new JsonArray(payment) }, life);
        }
        catch (HttpRequestException e) when (e.StatusCode is { } code && (int)code is >= 400 and < 500)
        {
            onRefused(e.Message);
            return;
        }
        if ((string?)saved?["status"] is "paid" or "closed")
        {
            if (Taking.Value.TargetOrder?.OrderId == order.OrderId) StartNewOrder(location: order.LocationId);
            onDone();
        }
    }
}
