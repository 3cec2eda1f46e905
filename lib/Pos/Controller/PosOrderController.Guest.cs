using System.Text.Json.Nodes;
using Garvora.Pos.Money;

namespace Garvora.Pos.Controller;

/// <summary>Строка заранее на кухню (меню ⋯ строки).</summary>
public sealed partial class PosOrderController
{
    /// <summary>
    /// Строка сохранённого заказа, что ждёт своего курса, уходит на кухню сейчас. False — нет такой строки,
    /// она не ждёт или облако не приняло.
    /// </summary>
    public async Task<bool> PrepAheadLineAsync(string lineId)
    {
        var t = Taking.Value;
        if (t.TargetOrder is not { } order || t.SentLines.FirstOrDefault(l => l.LineId == lineId) is not { Held: true })
            return false;
        var error = await KitchenCommandAsync(order.LocationId, order.OrderId, new JsonObject
        {
            ["action"] = "fire",
            ["lineIds"] = new JsonArray(JsonValue.Create(lineId)),
        }, CancellationToken.None);
        if (error is not null) return false;
        Set(x => x with { SentLines = x.SentLines.Select(l => l.LineId == lineId ? l with { Held = false } : l).ToList() });
        return true;
    }

    /// <summary>
    /// Провайдеры онлайн-оплаты точки и их состояние ({ApiBase}/payments/providers); нет облака — пусто.
    /// </summary>
    public async Task<IReadOnlyList<PaymentProviderStatus>> PaymentStatusesAsync(string locationId, CancellationToken ct)
    {
        if (_services.Cloud is not { } cloud) return [];
        var json = await cloud.GetAsync($"/payments/providers?locationId={Uri.EscapeDataString(locationId)}", ct);
        return (json?["providers"] as JsonArray ?? []).OfType<JsonObject>().Select(p => new PaymentProviderStatus(
            (string?)p["provider"] ?? "",
            (string?)p["status"] ?? "",
            (p["bnpl"] as JsonArray ?? []).Select(m => (string?)m ?? "").ToList())).ToList();
    }
}
