using System.Text.Json.Nodes;
using Garvora.Orders.Taking;

namespace Garvora.Pos.Money.Comp;

/// <summary>
/// Угощение строки («за счёт заведения»): скидка строки {"type": "compItem", "value": 100, "reason": …}. Угощение —
/// скидка во всю сумму строки, поэтому кассиру с пределом скидки меньше 100 % нужно одобрение.
/// </summary>
public static class PosLineComp
{
    public const string Type = "compItem";

    /// <summary>Строку можно угостить: своя строка (не спутник) с суммой, не отменённая кухней.</summary>
    public static bool Eligible(TicketLine line) =>
        !line.IsCompanion && line.GrossTotal > 0 && line.WorkflowStatus is not ("cancelled" or "rejected");

    public static bool IsComped(TicketLine line) => Str(line.LineDiscount?["type"]) == Type;

    /// <summary>Сколько заведение отдаёт: вся сумма строки после её скидки.</summary>
    public static double Damage(TicketLine line) => line.LineTotal;

    public static bool NeedsApproval(RolePermissions perm) => perm.MaxDiscountPercent < 100;

    /// <summary>
    /// Скидка-угощение с причиной: текст как введён (пустой — без причины); совпавший с подписью причины — ещё и её код.
    /// </summary>
    public static JsonObject Rule(string reason, IReadOnlyDictionary<string, string> labels)
    {
        var text = reason.Trim();
        var rule = new JsonObject { ["type"] = Type, ["value"] = 100, ["reason"] = text.Length > 0 ? text : null };
        var code = labels.FirstOrDefault(kv => string.Equals(kv.Value, text, StringComparison.CurrentCultureIgnoreCase)).Key;
        if (code is not null) rule["reasonCode"] = code;
        return rule;
    }

    /// <summary>Что угощено и почему — для одобрения и журнала рисков.</summary>
    public static string Detail(string name, string? reason) =>
        string.IsNullOrWhiteSpace(reason) ? name : name + " — " + reason;

    /// <summary>Метка угощённой строки в чеке (с причиной); не угощена — null.</summary>
    public static string? Mark(TicketLine line) =>
        !IsComped(line) ? null : Str(line.LineDiscount?["reason"]) is { Length: > 0 } r ? "🆓 " + r : "🆓";

    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}
