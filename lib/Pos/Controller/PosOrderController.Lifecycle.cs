/*
 * Ends a whole order, either by cancelling it with a reason and approval or by completing it
 * without payment. Both go through StatusAsync, which sends a "status" kitchen command to the
 * cloud. When no saved order is on screen, cancel only discards the ticket, while completion
 * returns Blocked.
 */
using System.Text.Json.Nodes;
using Garvora.Orders.Taking;
using Garvora.Pos.OrderLifecycle;

namespace Garvora.Pos.Controller;

/// <summary>Заказ целиком: отмена с причиной, завершение без оплаты.</summary>
public sealed partial class PosOrderController
{
    /// <summary>Отменяет сохранённый заказ на экране (без заказа — просто сбрасывает чек). Оплаченный не отменяется.</summary>
    public async Task<LifecycleResult> CancelTicketOrderAsync(string reason, ReceiptApproval? approval, CancellationToken ct)
    {
        if (Taking.Value.TargetOrder is not { } order)
        {
            // There is no cloud order to cancel, so clearing the local ticket is the whole cancel.
            DiscardTicket();
            return new LifecycleResult(LifecycleOutcome.Done);
        }
        return await StatusAsync(order, "cancelled", reason, approval, ct);
    }

    /// <summary>Закрывает сохранённый заказ без оплаты (угощение, внутренний заказ).</summary>
    public Task<LifecycleResult> CompleteNoPaymentAsync(CancellationToken ct) =>
        Taking.Value.TargetOrder is { } order
            ? StatusAsync(order, "completed", null, null, ct)
            : Task.FromResult(new LifecycleResult(LifecycleOutcome.Blocked));

    private async Task<LifecycleResult> StatusAsync(Core.Models.OrderSummary order, string status, string? reason,
        ReceiptApproval? approval, CancellationToken ct)
    {
        // Paid is checked before the general closed check, so a paid order reports its own
        // outcome.
        if (order.Status is "paid") return new LifecycleResult(LifecycleOutcome.PaidBlocked);
        if (PosOrderLifecycle.IsClosed(order.Status)) return new LifecycleResult(LifecycleOutcome.Blocked);
        // Offline is reported before any request is sent.
        if (!_services.IsOnline()) return new LifecycleResult(LifecycleOutcome.Offline);
        // On success KitchenCommandAsync also refreshes the order shown on screen. On failure it
        // reports through OnError and returns the message. Without an approval, approvedBy is sent
        // as null.
        var error = await KitchenCommandAsync(order.LocationId, order.OrderId, new JsonObject
        {
            ["action"] = "status",
            ["status"] = status,
            ["reason"] = reason,
            ["approvedBy"] = approval?.BySub,
        }, ct);
        return error is null ? new LifecycleResult(LifecycleOutcome.Synced) : new LifecycleResult(LifecycleOutcome.Failed, error);
    }
}
