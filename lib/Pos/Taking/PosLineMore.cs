using System.Text.Json.Nodes;
using Garvora.Orders.Taking;

namespace Garvora.Pos.Taking;

/// <summary>Шаг строки на кухне: куда, ключ подписи и вид кнопки ("primary", "danger", "normal").</summary>
public sealed record PosLineTransition(string To, string LabelKey, string Style);

/// <summary>
/// Действия над строкой: скидка строки (процент или сумма, предел роли как у скидки на чек) и шаги её состояния
/// на кухне.
/// </summary>
public static partial class PosLineMore
{
    public static bool Cancelled(TicketLine l) => l.WorkflowStatus is "cancelled" or "rejected";

    /// <summary>Состояние строки на кухне; не отправленная — "draft".</summary>
    public static string Status(TicketLine l) => l.WorkflowStatus ?? "draft";

    /// <summary>Куда отправленную строку можно перевести: new → cooking → ready → served (served — только в зале),
    /// и отмена из любого незавершённого состояния.</summary>
    public static IReadOnlyList<PosLineTransition> Transitions(string status, bool dineIn)
    {
        var list = new List<PosLineTransition>();
        switch (status)
        {
            case "new": list.Add(new("cooking", "toCooking", "primary")); break;
            case "cooking": list.Add(new("ready", "toReady", "primary")); break;
            case "ready" when dineIn: list.Add(new("served", "toServed", "primary")); break;
        }
        if (status is "new" or "cooking" or "ready") list.Add(new("cancelled", "toCancelled", "danger"));
        return list;
    }

    /// <summary>Вид скидки, с которым открывается окно: как у скидки строки, без неё — процент.</summary>
    public static string WindowType(JsonObject? discount) =>
        discount?["type"] is JsonValue v && v.TryGetValue<string>(out var t) && t == PosCheckDiscount.Amount ? PosCheckDiscount.Amount : PosCheckDiscount.Percent;

    /// <summary>Скидка строки в виде, в каком она лежит в строке.</summary>
    public static JsonObject Rule(PosCheckDiscountRule r) => new()
    {
        ["type"] = r.Type,
        ["value"] = r.Value,
        ["reason"] = r.Reason,
        ["reasonCode"] = r.ReasonCode,
        ["approvedBy"] = r.ApprovalBySub,
    };

    public static bool NeedsApproval(Money.RolePermissions? perm, PosCheckDiscountRule rule, double gross) =>
        PosCheckDiscount.NeedsApproval(perm, rule, gross);

    public static double Damage(PosCheckDiscountRule rule, double gross) => PosCheckDiscount.Damage(rule, gross);

    public static string Detail(string lineName, PosCheckDiscountRule rule, string currencySymbol) =>
        lineName + " · " + PosCheckDiscount.Detail(rule, currencySymbol);
}
