using System.Text.Json.Nodes;

namespace Garvora.Pos.Controller;

/// <summary>Решение по чаевым после оплаты: записаны (или можно записать) на сумму, или отказ с причиной.</summary>
public abstract record TipAfterPlan
{
    private TipAfterPlan() { }

    public sealed record Ok(double Amount) : TipAfterPlan;

    /// <summary>Причина: not_paid — заказ не оплачен (или не найден), other_shift — оплачен в другой смене, amount — сумма не больше нуля.</summary>
    public sealed record Rejected(string Reason) : TipAfterPlan;
}

/// <summary>Чаевые после оплаты: к оплаченному заказу той же смены дописывается платёж из одних чаевых.</summary>
public sealed partial class PosOrderController
{
    /// <summary>
    /// Проверяет заказ (оплачен, та же смена) и при <paramref name="record"/> записывает чаевые оплатой заказа под
    /// <paramref name="opId"/> (повтор не записывает дважды); <paramref name="card"/> — ответ терминала.
    /// </summary>
    public async Task<TipAfterPlan> TipAfterPaymentAsync(string locationId, string orderId, double amount, string method, string? shiftId,
        string opId, JsonObject? card, bool record, CancellationToken ct)
    {
        if (!(amount > 0)) return new TipAfterPlan.Rejected("amount");
        var canon = await LoadOrderForGateAsync(orderId, ct);
        if (canon is null || (string?)canon["status"] != "paid") return new TipAfterPlan.Rejected("not_paid");
        var paidIn = (string?)canon["shiftId"]
            ?? (canon["payments"] as JsonArray)?.OfType<JsonObject>().Select(p => (string?)p["shiftId"]).LastOrDefault(s => s is { Length: > 0 });
        if (shiftId is { Length: > 0 } && paidIn is { Length: > 0 } && paidIn != shiftId) return new TipAfterPlan.Rejected("other_shift");
        amount = Math.Round(amount, 2, MidpointRounding.AwayFromZero);
        if (!record) return new TipAfterPlan.Ok(amount);
        var post = _services.Post ?? throw new HttpRequestException("нет облака");
        var paid = new JsonObject
        {
            ["method"] = method, ["amount"] = amount, ["tip"] = amount, ["tipAfter"] = true, ["shiftId"] = shiftId, ["opId"] = opId,
        };
        if (card is not null) paid["card"] = card.DeepClone();
        await post.PostAsync("/orders/" + Uri.EscapeDataString(orderId) + "/payments",
            new JsonObject { ["locationId"] = locationId, ["payments"] = new JsonArray(paid) }, ct);
        return new TipAfterPlan.Ok(amount);
    }
}
