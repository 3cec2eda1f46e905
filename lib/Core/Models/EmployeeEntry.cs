namespace Garvora.Core.Models;

/// <summary>Сотрудник точки из справочника персонала.</summary>
public sealed record EmployeeEntry
{
    /// <summary>Идентификатор учётной записи сотрудника.</summary>
    public string Sub { get; init; } = "";
    public string Name { get; init; } = "";
    public string? Role { get; init; }
    /// <summary>Услуги, которые оказывает сотрудник (запись гостей), и его цены на них.</summary>
    public IReadOnlyList<ProviderOffering> Offerings { get; init; } = [];
}

/// <summary>Услуга сотрудника: позиция меню и его цена на неё (null — цена меню).</summary>
public sealed record ProviderOffering(string ServiceId, double? Price);
