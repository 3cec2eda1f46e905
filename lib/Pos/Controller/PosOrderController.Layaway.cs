using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Pos.Money.Layaway;

namespace Garvora.Pos.Controller;

/// <summary>Отложенные заказы: бронь хранится на заказе в облаке ("layaway"), взносы — его оплаты.</summary>
public sealed partial class PosOrderController
{
    /// <summary>
    /// Состояние отложенного по заказу из облака. Нет облака — Offline; аванс по ККТ (<paramref name="advanceFiscal"/>)
    /// без ККТ — AdvanceUnavailable; ККТ не ответила — окно откроется, но без взносов.
    /// </summary>
    public async Task<LayawayPrepared> PrepareLayawayAsync(OrderSummary order, bool advanceFiscal, CancellationToken ct)
    {
        JsonObject? canon;
        try
        {
            canon = await LoadOrderForGateAsync(order.OrderId, ct);
        }
        catch (HttpRequestException)
        {
            return new LayawayPrepared(LayawayBlock.Offline, null);
        }
        if (canon is null) return new LayawayPrepared(LayawayBlock.Offline, null);
        if (advanceFiscal && _services.Fiscal is null) return new LayawayPrepared(LayawayBlock.AdvanceUnavailable, null);
        var ready = !advanceFiscal || await _services.Fiscal!.ReadyAsync(order.LocationId, ct) == true;
        return new LayawayPrepared(LayawayBlock.None, LayawayState.Of(order, canon, ready));
    }

    /// <summary>Записывает бронь на заказ (создание, новый срок, отмена); ответ — заказ после записи.</summary>
    public async Task<JsonObject?> SaveLayawayAsync(string locationId, string orderId, PosLayaway layaway, CancellationToken ct)
    {
        var post = _services.Post ?? throw new HttpRequestException("нет облака");
        return await post.PostAsync("/orders/" + Uri.EscapeDataString(orderId) + "/layaway",
            new JsonObject { ["locationId"] = locationId, ["layaway"] = layaway.ToJson() }, ct) as JsonObject;
    }

    /// <summary>Новый срок брони; первое — записан ли, второе — ошибка.</summary>
    public async Task<(bool, string?)> LayawayChangeUntilAsync(LayawayState st, string until, CancellationToken ct)
    {
        if (st.Active is not { } lay || PosLayaways.ValidateUntil(until, null) != LayawayError.None) return (false, null);
        try
        {
            await SaveLayawayAsync(st.LocationId, st.Order.OrderId, lay with { Until = until }, ct);
            return (true, null);
        }
        catch (HttpRequestException e)
        {
            return (false, e.Message);
        }
    }
}
