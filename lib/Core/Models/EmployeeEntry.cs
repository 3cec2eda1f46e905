namespace Garvora.Core.Models;

/// <summary>Сотрудник точки из справочника персонала.</summary>
public sealed record EmployeeEntry
{
    /// <summary>Идентификатор учётной записи сотрудника.</summary>
    public string Sub { get; init; } = "";
    public string Name { get; init; } = "";
    public string? Role { get; init; }
}
