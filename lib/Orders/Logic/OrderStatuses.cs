namespace Garvora.Orders.Logic;

/// <summary>Статусы заказа в одном написании.</summary>
public static class OrderStatuses
{
    /// <summary>Без пробелов и регистра; "canceled" — "cancelled", "closed" — "completed", "done" — "completed".</summary>
    public static string Normalize(string? status)
    {
        var s = (status ?? "").Trim().ToLowerInvariant();
        return s switch
        {
            "canceled" => "cancelled",
            "closed" or "done" => "completed",
            _ => s,
        };
    }
}
