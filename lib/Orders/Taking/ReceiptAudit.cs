namespace Garvora.Orders.Taking;

/// <summary>Кто провёл операцию с деньгами на кассе (учётная запись и имя) и когда (ISO 8601).</summary>
public sealed record ReceiptAudit(string? BySub, string? ByName, string At);
