namespace Garvora.Orders.Taking;

public sealed partial record TicketLine
{
    /// <summary>Исполнитель услуги строки (sub сотрудника); null — не назначен.</summary>
    public string? ProviderSub { get; init; }
    /// <summary>Продавец товара строки (sub сотрудника); null — не назначен.</summary>
    public string? SellerSub { get; init; }
}
