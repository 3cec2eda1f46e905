using Garvora.Pos.Controller;

namespace Garvora.Pos.App.Session;

/// <summary>Вид экрана приёма заказа: черновик дизайна поверх него и записанный файл точки.</summary>
public sealed partial class PosSession
{
    /// <summary>Ставит (null — снимает) черновик дизайна поверх вида точек.</summary>
    public void SetViewPreview(Func<string, PosViewSettings, PosViewSettings>? preview) => Controller.SetViewPreview(preview);

    /// <summary>Файл точки, только что записанный дизайном, становится её видом (для этой кассы). Записанное «Только для
    /// этой кассы» (<paramref name="target"/> "device") маршрутизация ведёт к виду кассы: выбор вида на точке снимается.</summary>
    public Task ApplyWrittenDesignAsync(string locationId, string written, string? target = null)
    {
        if (target == "device") Prefs.SetWorkspaceChoice(locationId, null);
        Controller.ApplyView(locationId, PosViewSettings.Parse(written).ForDevice(Prefs.WorkspaceChoice(locationId), DeviceId, FormFactor));
        return Task.CompletedTask;
    }
}
