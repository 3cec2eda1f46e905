using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

/// <summary>Повтор раунда: отправленные строки заказа на экране ещё раз, новыми строками.</summary>
public sealed partial class PosOrderController
{
    public Task<PosRepeatRound.State> RepeatRoundStateAsync(CancellationToken ct)
    {
        var t = Taking.Value;
        return Task.FromResult(t.TargetOrder is null
            ? new PosRepeatRound.State(PosRepeatRound.StateKind.NotSentToKitchen, null)
            : PosRepeatRound.Of(t.SentLines, MenuItem));
    }

    /// <summary>Добавляет строки плана новыми (без статуса кухни, скидки и серийного номера); ответ — сколько добавлено.</summary>
    public int ApplyRepeatRound(PosRepeatRound.Plan plan)
    {
        if (!Taking.Value.Active) return 0;
        var copies = plan.Copy.Select(NewCopy).ToList();
        Set(t => t with { Lines = [.. t.Lines, .. copies] });
        return copies.Count;
    }

    /// <summary>Повтор строки — новая строка: без статуса кухни, скидки и серийного номера.</summary>
    private static Garvora.Orders.Taking.TicketLine NewCopy(Garvora.Orders.Taking.TicketLine l) => l with
    {
        LineId = NewLineId(),
        WorkflowStatus = null,
        KitchenLocked = false,
        Held = false,
        LineDiscount = null,
        SerialNumber = null,
    };
}
