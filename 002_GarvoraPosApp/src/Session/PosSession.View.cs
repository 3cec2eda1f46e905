using Garvora.Pos.Controller;

namespace Garvora.Pos.App.Session;

/// <summary>Вид экрана приёма заказа: черновик дизайна поверх него и записанный файл точки.</summary>
public sealed partial class PosSession
{
    /// <summary>Ставит (null — снимает) черновик дизайна поверх вида точек.</summary>
    public void SetViewPreview(Func<string, PosViewSettings, PosViewSettings>? preview) => Controller.SetViewPreview(preview);

    /// <summary>Файл точки, только что записанный дизайном, становится её видом (для этой кассы).</summary>
    public Task ApplyWrittenDesignAsync(string locationId, string written)
    {
        Controller.ApplyView(locationId, PosViewSettings.Parse(written).ForDevice(Prefs.WorkspaceChoice(locationId), DeviceId, FormFactor));
        return Task.CompletedTask;
    }
}
