using System.Text.Json.Nodes;
using Garvora.Orders.Taking;
using Garvora.Pos.OrderLifecycle;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

/// <summary>Отправленные строки: их состояние на кухне меняется только через облако, отмена — с согласием.</summary>
public sealed partial class PosOrderController
{
    /// <summary>Спрашивает согласие на отмену (экран; второй аргумент — кассир сам вправе отменять); null — отказ.</summary>
    public Func<VoidAsk, bool, Task<VoidAnswer?>>? VoidGate { get; set; }

    /// <summary>Права кассира на экране, читаются при каждой отмене.</summary>
    public Func<TakingPermissions>? VoidPermissions { get; set; }

    /// <summary>Кассир сам вправе отменять отправленное.</summary>
    public bool CanVoidNow => VoidPermissions?.Invoke().CanVoid ?? false;

    /// <summary>Строка сделана на этой кассе в этом чеке (ещё не отправлена).</summary>
    public bool IsSessionLine(string lineId) => Taking.Value.Lines.Any(l => l.LineId == lineId);

    /// <summary>
    /// Переводит отправленную строку в другое состояние кухни ("cooking", "ready", "served", "cancelled"). Отмена
    /// спрашивает согласие по правилам точки; отказ — <see cref="LifecycleOutcome.Rejected"/>.
    /// </summary>
    public async Task<LifecycleResult> TransitionLineAsync(string lineId, string to)
    {
        var t = Taking.Value;
        if (t.TargetOrder is not { } order || t.SentLines.FirstOrDefault(l => l.LineId == lineId) is not { } line)
            return new LifecycleResult(LifecycleOutcome.Blocked);
        if (!_services.IsOnline()) return new LifecycleResult(LifecycleOutcome.Offline);
        var command = new JsonObject { ["action"] = "line", ["lineId"] = lineId, ["to"] = to };
        if (to is "cancelled")
        {
            if (VoidGate is not { } gate) return new LifecycleResult(LifecycleOutcome.Blocked);
            var policy = _services.VoidPolicyOf(order.LocationId);
            var detail = $"#{order.OrderNumber} · {line.Name} × {Orders.Logic.QtyFormat.FormatLineQty(line.Quantity, line.SoldByWeight)}";
            if (await gate(new VoidAsk([line.Name], policy, detail), CanVoidNow) is not { } answer)
                return new LifecycleResult(LifecycleOutcome.Rejected);
            command["reason"] = answer.Reason;
            command["disposition"] = VoidDispositions.Wire(answer.Disposition);
            command["approvedBy"] = answer.Approval?.BySub;
        }
        command["discountAmount"] = OrderDiscountWith(line with { WorkflowStatus = to });
        if (await KitchenCommandAsync(order.LocationId, order.OrderId, command, CancellationToken.None) is { } error)
            return new LifecycleResult(LifecycleOutcome.Failed, error);
        Set(x => x with { SentLines = x.SentLines.Select(l => l.LineId == lineId ? l with { WorkflowStatus = to } : l).ToList() });
        return new LifecycleResult(LifecycleOutcome.Synced);
    }

    /// <summary>
    /// Скидка на чек заказа, когда его отправленная строка станет <paramref name="changed"/>: облако пересчитывает
    /// итог заказа с ней (процент и купон — от строк заказа; новые строки ещё не в нём).
    /// </summary>
    private double OrderDiscountWith(TicketLine changed)
    {
        var t = Taking.Value;
        return (t with { Lines = [], SentLines = t.SentLines.Select(l => l.LineId == changed.LineId ? changed : l).ToList() }).CheckDiscountAmount;
    }
}
