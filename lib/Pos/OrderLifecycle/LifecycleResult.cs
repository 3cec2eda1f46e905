namespace Garvora.Pos.OrderLifecycle;

/// <summary>Чем кончилось действие с заказом у облака.</summary>
public enum LifecycleOutcome
{
    Done,
    /// <summary>Облако приняло.</summary>
    Synced,
    /// <summary>Облако недоступно: действие ждёт в очереди.</summary>
    Queued,
    Offline,
    /// <summary>Заказ в таком состоянии, что действие нельзя.</summary>
    Blocked,
    /// <summary>Заказ уже оплачен.</summary>
    PaidBlocked,
    Rejected,
    Failed,
}

public sealed record LifecycleResult(LifecycleOutcome Outcome, string? Detail = null);
