namespace Garvora.Pos.Money;

/// <summary>Одобрение защищённого действия по PIN на этой кассе: кто одобрил, что и когда.</summary>
public sealed record ReceiptApproval(string BySub, string ByName, string? ByRole, ApprovalKind Kind, string? Detail, DateTimeOffset At);
