namespace Garvora.Pos.Money;

/// <summary>
/// Что разрешено роли на кассе: предел скидки без одобрения, право одобрять чужие действия и отменять строки.
/// Берётся из настроек прав владельца (<see cref="PosPermissions"/>).
/// </summary>
public sealed record RolePermissions
{
    public string Role { get; init; } = "";
    /// <summary>Наибольшая скидка на чек или строку без одобрения, в процентах от суммы.</summary>
    public double MaxDiscountPercent { get; init; }
    /// <summary>Может одобрять защищённые действия других (PIN менеджера).</summary>
    public bool CanApprove { get; init; }
    public bool CanVoid { get; init; }
    /// <summary>Повтор чека на кухню (вторая копия) — только с PIN одобряющего.</summary>
    public bool ReprintNeedsApproval { get; init; }
}
