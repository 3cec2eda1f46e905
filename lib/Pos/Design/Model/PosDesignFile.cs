using System.Text.Json.Nodes;

namespace Garvora.Pos.Design.Model;

/// <summary>
/// Файл настройки точки целиком: внешний вид (appearance), профили (workspaces) с раскладкой по
/// форм-факторам и маршрутизация устройств (workspaceRouting).
/// </summary>
public static class PosDesignFile
{
    public const string DefaultWorkspace = "default";

    /// <summary>
    /// Файл без профилей получает основной профиль: прежняя раскладка (screenLayout), если она
    /// годится, иначе часть из appearance; маршрут по умолчанию ведёт на него. Возвращает true,
    /// если файл изменён.
    /// </summary>
    public static bool Migrate(JsonObject file, string defaultName)
    {
        if (PosDesignSave.WorkspacesRaw(file) is not null) return false;
        var layout = PosDesignLayout.SanitizeLayout(file["screenLayout"]) is { } old
            ? old.DeepClone()
            : new JsonObject { ["v"] = PosDesignLayout.Version, ["base"] = PosDesignLayout.DerivePart(file["appearance"] as JsonObject, true) };
        file["workspaces"] = new JsonObject
        {
            [DefaultWorkspace] = new JsonObject
            {
                ["id"] = DefaultWorkspace,
                ["name"] = defaultName,
                ["rev"] = 0,
                ["layout"] = layout,
            },
        };
        file["workspaceRouting"] = new JsonObject { ["defaultWorkspaceId"] = DefaultWorkspace };
        return true;
    }

    /// Часть профиля для форм-фактора: своя, иначе базовая.
    public static JsonObject? PartFor(JsonObject? workspace, string? formFactor)
    {
        var layout = workspace?["layout"] as JsonObject;
        return (formFactor is null ? null : layout?[formFactor] as JsonObject) ?? layout?["base"] as JsonObject;
    }

    /// <summary>
    /// Записывает часть в профиль: в часть своего форм-фактора, если он задан; ревизия профиля растёт.
    /// </summary>
    public static void PutPart(JsonObject workspace, string? formFactor, JsonObject part)
    {
        var layout = workspace["layout"] as JsonObject
            ?? (JsonObject)(workspace["layout"] = new JsonObject { ["v"] = PosDesignLayout.Version });
        layout[formFactor ?? "base"] = part;
        if (layout["base"] is null) layout["base"] = part.DeepClone();
        workspace["rev"] = (PosDesignJson.Int(workspace["rev"]) ?? 0) + 1;
    }
}
