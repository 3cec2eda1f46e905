using System.Text.Json.Nodes;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Controller;

public sealed partial record PosViewSettings
{
    /// <summary>
    /// Вид для этой кассы: профиль по выбору на кассе и маршруту устройства, экран — часть профиля для
    /// вида устройства (без своей части — базовая). Без профиля — вид как есть.
    /// </summary>
    public PosViewSettings ForDevice(string? choice, string? deviceId, PosFormFactor? formFactor)
    {
        var active = Workspace.For(choice, deviceId);
        if (active.Workspace is not { } ws) return this;
        var ff = formFactor is { } f ? PosFormFactors.Id(f) : null;
        var part = (ff is null ? null : ws.Layout?[ff] as JsonObject) ?? ws.Layout?["base"] as JsonObject;
        return this with { Workspace = active, Screen = PosScreenView.Of(part, formFactor) };
    }

    /// Вид, разложенный так же, как показанный <paramref name="shown"/> (тот же выбор, устройство и вид устройства).
    public PosViewSettings ForDeviceLike(PosViewSettings shown) =>
        ForDevice(shown.Workspace.Choice, shown.Workspace.DeviceId, shown.Screen.FormFactor);
}

/// <summary>Вид точки для этой кассы: вид из источника, разложенный по выбору кассы, устройству и его виду.</summary>
public sealed class DeviceViewSettingsSource(IViewSettingsSource inner, Func<string, string?> choice, string? deviceId, Func<PosFormFactor?> formFactor)
    : IViewSettingsSource
{
    public async Task<PosViewSettings> LoadAsync(string locationId, CancellationToken ct) =>
        (await inner.LoadAsync(locationId, ct)).ForDevice(choice(locationId), deviceId, formFactor());
}
