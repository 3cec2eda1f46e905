namespace Garvora.Pos.Money.Comp;

/// <summary>Чем кончилась скидка или угощение на строке.</summary>
public enum CompOutcome
{
    Applied,
    Removed,
    /// <summary>Строка уже у облака, а сети нет.</summary>
    NeedsNetwork,
    /// <summary>Строки больше нет в чеке.</summary>
    LineGone,
    /// <summary>Строка ещё не отправлена, а действие только для отправленных.</summary>
    Unsent,
    /// <summary>Заказ выдан или оплачен: менять нельзя (<see cref="CompResult.Block"/>).</summary>
    Blocked,
    Failed,
    /// <summary>Пока сохраняли, строку изменили на другой кассе.</summary>
    Crossed,
}

/// <summary>Почему заказ закрыт для скидок и питания персонала.</summary>
public enum StaffMealBlock
{
    None,
    Delivered,
    Paid,
}

public sealed record CompResult(CompOutcome Outcome, StaffMealBlock Block = StaffMealBlock.None, string? Detail = null)
{
    public bool Ok => Outcome is CompOutcome.Applied or CompOutcome.Removed;
}
