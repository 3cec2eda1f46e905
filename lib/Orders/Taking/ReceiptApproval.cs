namespace Garvora.Orders.Taking;

/// <summary>Одобрение защищённого действия: кто одобрил (учётная запись и имя) и по какому запросу.</summary>
public sealed record ReceiptApproval
{
    public string BySub { get; init; } = "";
    public string? ByName { get; init; }
    public string? ByRole { get; init; }
    /// <summary>Что одобрено ("discount", "void", "restriction", …).</summary>
    public string? Kind { get; init; }
    public string? Detail { get; init; }
    /// <summary>Запрос одобрения, на который ответили (для удалённого одобрения); null — PIN на этой кассе.</summary>
    public string? Ticket { get; init; }
}
