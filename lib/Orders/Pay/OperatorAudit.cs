using Garvora.Pos.Money;

namespace Garvora.Orders.Pay;

/// <summary>Для журнала действия: кто работал на кассе (оператор по PIN) и чьё одобрение было.</summary>
public sealed record OperatorAudit(PinOperator? Operator, ReceiptApproval? Approval);
