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

public sealed record LifecycleResult(LifecycleOutcome Outcome, string? Detail = null)
{
    /// <summary>Действие выполнено или ждёт в очереди.</summary>
    public bool Ok => Outcome is LifecycleOutcome.Done or LifecycleOutcome.Synced or LifecycleOutcome.Queued;
}

/// <summary>Правила жизни заказа: отмена целиком (с причиной; PIN, если кассир сам не вправе), закрытые статусы.</summary>
public static class PosOrderLifecycle
{
    public static bool CancelNeedsPin(bool canVoid) => !canVoid;

    /// <summary>Готовые причины отмены.</summary>
    public static IReadOnlyList<string> CancelReasonChips(PosLifecycleTexts t) => t.ReasonChips;

    public static bool IsClosed(string? status) => status is "paid" or "closed" or "completed" or "cancelled" or "rejected";

    /// <summary>Причина без лишних пробелов, не короче 3 знаков; иначе null.</summary>
    public static string? NormalizeReason(string text)
    {
        var s = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return s.Length >= 3 ? s : null;
    }
}
