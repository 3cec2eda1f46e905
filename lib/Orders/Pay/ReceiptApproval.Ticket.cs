namespace Garvora.Orders.Pay;

public sealed partial record ReceiptApproval
{
    /// <summary>Id просьбы, на которую ответил администратор издалека; null — PIN на этой кассе.</summary>
    public string? Ticket { get; init; }
}
