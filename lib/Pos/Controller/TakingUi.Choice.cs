namespace Garvora.Pos.Controller;

public sealed partial record TakingUi
{
    /// <summary>Тип заказа до перехода, сделанного при выборе стола; null — перехода не было.</summary>
    public string? OrderTypeAutoFrom { get; init; }
}
