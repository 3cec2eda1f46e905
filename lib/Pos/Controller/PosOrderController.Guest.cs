using System.Text.Json.Nodes;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Comp;
using Garvora.Pos.Taking;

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
    /// Провайдеры онлайн-оплаты точки, подключены ли и их способы ({ApiBase}/payments/providers); нет облака — пусто.
    /// </summary>
    public async Task<IReadOnlyList<OnlinePayStatus>> PaymentStatusesAsync(string locationId, CancellationToken ct)
    {
        if (_services.Cloud is not { } cloud) return [];
        var json = await cloud.GetAsync($"/payments/providers?locationId={Uri.EscapeDataString(locationId)}", ct);
        return (json?["providers"] as JsonArray ?? []).OfType<JsonObject>().Select(p => new OnlinePayStatus(
            (string?)p["provider"] ?? "",
            (string?)p["status"] == "active",
            (p["methods"] as JsonArray ?? []).Select(m => (string?)m ?? "").Where(m => m.Length > 0).ToList())).ToList();
    }

    /// <summary>Экран заново читает команды: состояние публикуется ещё раз, как есть.</summary>
    public void PaintCommands() => Set(x => x);

    /// <summary>Символ валюты чека (код, если символа нет).</summary>
    public string Sym => Service.LabelPrint.LabelMoney.Symbol(Taking.Value.Currency);

    /// <summary>
    /// Купон на чек: код — проверить и поставить, null — снять. Ответ — текст отказа для кассира или null, если
    /// получилось.
    /// </summary>
    public async Task<string?> ApplyCheckCouponAsync(string? code)
    {
        if (code is null) return await RemoveCouponAsync();
        var texts = PosCouponTexts.ForLocale(Taking.Value.Locale);
        return await ApplyCouponCodeAsync(code) switch
        {
            PosCouponResult.Applied => null,
            PosCouponResult.Invalid i => texts.ReasonText(i.Reason),
            _ => texts.Unavailable,
        };
    }


    /// <summary>Скидка строки правилом (процент или сумма, с причиной и одобрением).</summary>
    public Task<CompResult> SetLineDiscountAsync(string lineId, PosCheckDiscountRule rule) =>
        SetLineCompAsync(lineId, PosLineMore.Rule(rule));
}
