using System.Text.Json.Nodes;

namespace Garvora.Pos.Money;

/// <summary>
/// Права ролей владельца (permissions.json в его данных): {"roles": {"cashier": {"maxDiscountPercent": 10,
/// "canApprove": false, "canVoid": false, "reprintNeedsApproval": true}, …}}. Роль, которой нет в файле, получает права по умолчанию.
/// </summary>
public static class PosPermissions
{
    private static readonly IReadOnlyDictionary<string, RolePermissions> Defaults = new Dictionary<string, RolePermissions>(StringComparer.OrdinalIgnoreCase)
    {
        ["owner"] = new() { Role = "owner", MaxDiscountPercent = 100, CanApprove = true, CanVoid = true },
        ["manager"] = new() { Role = "manager", MaxDiscountPercent = 100, CanApprove = true, CanVoid = true },
        ["cashier"] = new() { Role = "cashier", MaxDiscountPercent = 10, ReprintNeedsApproval = true },
        ["waiter"] = new() { Role = "waiter", MaxDiscountPercent = 0, ReprintNeedsApproval = true },
    };

    public static string PathOf(string ownerId) => $"users/{ownerId}/permissions.json";

    /// <summary>Разбирает файл прав; null или пустой текст — права по умолчанию.</summary>
    public static PosPermissionsConfig Parse(string? json)
    {
        var roles = new Dictionary<string, RolePermissions>(Defaults, StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(json) && JsonNode.Parse(json)?["roles"] is JsonObject set)
        {
            foreach (var (role, node) in set)
            {
                if (node is not JsonObject o) continue;
                var d = roles.GetValueOrDefault(role) ?? new RolePermissions { Role = role };
                roles[role] = d with
                {
                    Role = role,
                    MaxDiscountPercent = (double?)o["maxDiscountPercent"] ?? d.MaxDiscountPercent,
                    CanApprove = (bool?)o["canApprove"] ?? d.CanApprove,
                    CanVoid = (bool?)o["canVoid"] ?? d.CanVoid,
                    ReprintNeedsApproval = (bool?)o["reprintNeedsApproval"] ?? d.ReprintNeedsApproval,
                };
            }
        }
        return new PosPermissionsConfig(roles);
    }

    /// <summary>Права роли; неизвестная роль не получает ничего.</summary>
    public static RolePermissions Of(string? role, PosPermissionsConfig? config)
    {
        var roles = (config ?? Parse(null)).Roles;
        return role is not null && roles.TryGetValue(role, out var p) ? p : new RolePermissions { Role = role ?? "" };
    }

    /// <summary>Скидка в процентах больше той, что роль даёт сама.</summary>
    public static bool DiscountNeedsApproval(RolePermissions? permissions, double percent) =>
        percent > (permissions?.MaxDiscountPercent ?? 0) + 1e-9;
}

/// <summary>Права всех ролей владельца.</summary>
public sealed record PosPermissionsConfig(IReadOnlyDictionary<string, RolePermissions> Roles);
