/*
 * Turns a PIN approval and role permissions into the types the taking receipt uses, copying fields
 * one by one.
 */
using Garvora.Pos.Controller;
using Garvora.Pos.Money;
using PinApproval = Garvora.Orders.Pay.ReceiptApproval;
using TakingApproval = Garvora.Orders.Taking.ReceiptApproval;

namespace Garvora.Pos.Host;

/// <summary>Одобрения и права кассы в том виде, в каком их берёт чек.</summary>
public static class TakingApprovals
{
    /// <summary>
    /// A null approval stays null instead of producing an empty approval.
    /// </summary>
    public static TakingApproval? ToTaking(PinApproval? approval) =>
        approval is null ? null : new TakingApproval { BySub = approval.BySub, ByName = approval.ByName, ByRole = approval.ByRole, Ticket = approval.Ticket };

    /// <summary>
    /// Null permissions give no right to void or approve.
    /// </summary>
    public static TakingPermissions ToTaking(RolePermissions? permissions) =>
        new(permissions?.CanVoid ?? false, permissions?.CanApprove ?? false);
}
