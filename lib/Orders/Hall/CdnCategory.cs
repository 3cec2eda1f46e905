namespace Garvora.Orders.Hall;

/// <summary>Категория меню с её товарами.</summary>
public sealed record CdnCategory
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>Родительская категория; null — верхний уровень.</summary>
    public string? ParentId { get; init; }
    public IReadOnlyList<CdnMenuItem> Items { get; init; } = [];
}
