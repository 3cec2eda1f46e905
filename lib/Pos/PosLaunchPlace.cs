using Garvora.Auth;

namespace Garvora.Pos;

/// <summary>Где начать работу после входа кодом с устройства: точка и (если указан) экран кассы.</summary>
public sealed record PosLaunchPlace(string LocationId, string? WorkspaceId)
{
    /// <summary>null — вход без точки.</summary>
    public static PosLaunchPlace? From(DeviceSignIn? device) =>
        string.IsNullOrWhiteSpace(device?.LocationId) ? null : new PosLaunchPlace(device.LocationId, device.WorkspaceId);

    /// <summary>Передаёт точку и экран кассы тем, кто их хранит.</summary>
    public void Apply(Action<string> location, Action<string?> workspace)
    {
        location(LocationId);
        workspace(WorkspaceId);
    }
}
