namespace Garvora.Core.Models;

/// <summary>Кто вошёл в кассу: учётная запись сотрудника и его роль у владельца.</summary>
public sealed record StaffIdentity
{
    public string Sub { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>"owner", "manager", "cashier", "waiter", …</summary>
    public string? Role { get; init; }
    /// <summary>Имя — имя человека, а не адрес входа и не id учётной записи (только его показывают как «кто за кассой»).</summary>
    public bool IsPersonName => Name.Trim().Length > 0 && !Name.Contains('@') && Name != Sub;
}
