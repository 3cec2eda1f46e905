/*
 * Sets or clears a line discount. A line that is not yet sent is edited locally at once. For a
 * sent line, the order is first checked (not paid, closed or handed over, and the device online),
 * a kitchen command goes to the cloud, and SentLines changes only after the cloud accepts it.
 */
using System.Text.Json.Nodes;
using Garvora.Orders.Taking;
using Garvora.Pos.Money.Comp;

namespace Garvora.Pos.Controller;

/// <summary>Скидка строки и угощение: новой строке — сразу в чеке, отправленной — через облако.</summary>
public sealed partial class PosOrderController
{
    /// <summary>
    /// Ставит скидку строки (null — снимает). <paramref name="approval"/> — кто одобрил скидку сверх предела; оно
    /// пишется в скидку. Строка сохранённого заказа меняется у облака; оплаченный заказ не меняется.
    /// </summary>
    public async Task<CompResult> SetLineCompAsync(string lineId, JsonObject? discount, ReceiptApproval? approval = null,
        CancellationToken ct = default)
    {
        // The discount is cloned before the approver is stamped in, so the caller's object is not
        // changed.
        if (discount is not null && approval is not null)
        {
            discount = (JsonObject)discount.DeepClone();
            discount["approvedBy"] = approval.BySub;
            discount["approvedByName"] = approval.ByName;
        }
        var outcome = discount is null ? CompOutcome.Removed : CompOutcome.Applied;
        var t = Taking.Value;
        // A line still in Lines has not been sent, so no network is needed.
        if (t.Lines.Any(l => l.LineId == lineId))
        {
            EditLine(lineId, l => l with { LineDiscount = discount });
            return new CompResult(outcome);
        }
        // The line is neither unsent nor among the saved order's sent lines.
        if (t.TargetOrder is not { } order || t.SentLines.FirstOrDefault(l => l.LineId == lineId) is not { } line)
            return new CompResult(CompOutcome.LineGone);
        if (order.Status is "paid" or "closed")
            return new CompResult(CompOutcome.Blocked, StaffMealBlock.Paid);
        if (order.HandedOver)
            return new CompResult(CompOutcome.Blocked, StaffMealBlock.Delivered);
        if (!_services.IsOnline())
            return new CompResult(CompOutcome.NeedsNetwork);
        // The request carries a clone of the discount and the whole order discount recomputed with
        // this line's new discount.
        var error = await KitchenCommandAsync(order.LocationId, order.OrderId,
            new JsonObject
            {
                ["action"] = "lineDiscount", ["lineId"] = lineId, ["discount"] = discount?.DeepClone(),
                ["discountAmount"] = OrderDiscountWith(line with { LineDiscount = discount }),
            }, ct);
        // On failure the local sent line keeps its old discount.
        if (error is not null) return new CompResult(CompOutcome.Failed, Detail: error);
        Set(x => x with { SentLines = x.SentLines.Select(l => l.LineId == lineId ? l with { LineDiscount = discount } : l).ToList() });
        return new CompResult(outcome);
    }

    /// <summary>
    /// Plain wrappers with no approval and no cancellation.
    /// </summary>
    public Task<CompResult> SetLineDiscountAsync(string lineId, JsonObject? rule) => SetLineCompAsync(lineId, rule);

    public Task<CompResult> ClearLineDiscountAsync(string lineId) => SetLineCompAsync(lineId, null);
}
