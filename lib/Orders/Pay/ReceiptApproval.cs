using Garvora.Pos.Money;

namespace Garvora.Orders.Pay;

/// <summary>Одобрение защищённого действия по PIN на этой кассе: кто одобрил, что и когда.</summary>
public sealed partial record ReceiptApproval(string BySub, string ByName, string? ByRole, ApprovalKind Kind, string? Detail, DateTimeOffset At);

/// <summary>Для журнала действия: кто работал на кассе (оператор по PIN) и чьё одобрение было.</summary>
public sealed record OperatorAudit(PinOperator? Operator, ReceiptApproval? Approval);
