using System.Text.Json.Nodes;

namespace Garvora.Pos.Design.Model;

/// Профили (workspaces) и маршрутизация устройств в файле настройки точки.
public static class PosDesignSave
{
    /// Карта профилей файла или null, если в файле их нет.
    public static JsonObject? WorkspacesRaw(JsonObject? file) => file?["workspaces"] as JsonObject;

    /// Профиль, закреплённый за устройством в маршрутизации файла.
    public static string? DeviceProfileId(JsonObject? file, string? deviceId) =>
        deviceId is null ? null : PosDesignJson.Str(file?["workspaceRouting"]?["byDevice"]?[deviceId]);
}
