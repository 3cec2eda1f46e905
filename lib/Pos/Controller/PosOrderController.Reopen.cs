using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Taking;
using Garvora.Pos.OrderLifecycle;

namespace Garvora.Pos.Controller;

/// <summary>Открытие закрытого заказа: что будет (план), затем само открытие у облака.</summary>
public sealed record ReopenPlan(OrderSummary Order, bool NeedsPin, long PriorPaidMinor);

public sealed partial class PosOrderController
{
    /// <summary>Закрытые (выполненные, отменённые) заказы точки чека, новые сначала, не больше limit.</summary>
    public IReadOnlyList<OrderSummary> ReopenCandidates(int limit)
    {
        var loc = Taking.Value.Location?.Id ?? _services.HomeLocationId();
        return _services.Orders.Orders
            .Where(o => o.LocationId == loc && PosOrderLifecycle.IsClosed(o.Status))
            .OrderByDescending(o => o.UpdatedAt, StringComparer.Ordinal)
            .ThenByDescending(o => o.OrderNumber)
            .Take(limit)
            .ToList();
    }

    /// <summary>
    /// План открытия: оплаченный заказ не открывается (облако не меняет оплаченные), без сети — нельзя. PIN нужен,
    /// когда кассир сам не вправе отменять (открытие отменяет закрытие).
    /// </summary>
    public Task<(LifecycleResult Result, ReopenPlan? Plan)> PlanReopenAsync(OrderSummary order, CancellationToken ct)
    {
        if (order.Status == "paid")
            return Task.FromResult<(LifecycleResult, ReopenPlan?)>((new LifecycleResult(LifecycleOutcome.PaidBlocked), null));
        if (!_services.IsOnline())
            return Task.FromResult<(LifecycleResult, ReopenPlan?)>((new LifecycleResult(LifecycleOutcome.Offline), null));
        if (!PosOrderLifecycle.IsClosed(order.Status))
            return Task.FromResult<(LifecycleResult, ReopenPlan?)>((new LifecycleResult(LifecycleOutcome.Blocked), null));
        var plan = new ReopenPlan(order, PosOrderLifecycle.CancelNeedsPin(CanVoidNow), 0);
        return Task.FromResult<(LifecycleResult, ReopenPlan?)>((new LifecycleResult(LifecycleOutcome.Done), plan));
    }

    /// <summary>Открывает заказ у облака (статус "open") и берёт его на экран для дополнения.</summary>
    public async Task<LifecycleResult> ReopenAsync(ReopenPlan plan, ReceiptApproval? approval, CancellationToken ct)
    {
        var order = plan.Order;
        if (!_services.IsOnline()) return new LifecycleResult(LifecycleOutcome.Offline);
        var error = await KitchenCommandAsync(order.LocationId, order.OrderId, new JsonObject
        {
            ["action"] = "status",
            ["status"] = "open",
            ["reason"] = "reopen",
            ["approvedBy"] = approval?.BySub,
        }, ct);
        if (error is not null) return new LifecycleResult(LifecycleOutcome.Failed, error);
        StartAddItems(order with { Status = "open" });
        return new LifecycleResult(LifecycleOutcome.Synced);
    }

    /// <summary>Журнал рисков точки чека в веб-кабинете; нет адреса кабинета или точки — null.</summary>
    public Task<string?> RiskHistoryUrlAsync(string? adminWebBase, string? locale, CancellationToken ct)
    {
        var loc = Taking.Value.Location?.Id ?? _services.HomeLocationId();
        if (string.IsNullOrWhiteSpace(adminWebBase) || string.IsNullOrEmpty(loc)) return Task.FromResult<string?>(null);
        var lang = (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? "ru" : "en";
        return Task.FromResult<string?>($"{adminWebBase.TrimEnd('/')}/{lang}/risk-history?locationId={Uri.EscapeDataString(loc)}");
    }
}
