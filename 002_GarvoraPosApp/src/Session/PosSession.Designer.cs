using System.Text.Json.Nodes;
using Garvora.Pos.Design.Model;

namespace Garvora.Pos.App.Session;

/// Конструктор экрана на сайте кабинета: адрес для точки и вход в него с этой кассы.
public sealed partial class PosSession
{
    private DateTimeOffset? _designerOpenedAt;

    /// Адрес конструктора на сайте кабинета: язык кассы, платформа и точка чека (иначе текущая).
    public string DesignerUrl(string platform)
    {
        var loc = Controller.Taking.Value.Location?.Id ?? CurrentLocation?.Id;
        return Auth.Sessions.Brand.AdminWebBase.TrimEnd('/') + "/" + Locale.Split('-', '_')[0] + "/designer?platform="
            + Uri.EscapeDataString(platform) + (loc is null ? "" : "&location=" + Uri.EscapeDataString(loc));
    }

    /// <summary>
    /// Адрес для браузера с одноразовым кодом входа от облака (сайт входит по нему сам). Облако
    /// кода не дало — адрес без кода и признак, что войти придётся вручную.
    /// </summary>
    public async Task<(string Url, bool SignInFailed)> DesignerLaunchAsync(string platform)
    {
        var url = DesignerUrl(platform);
        try
        {
            if (await StaffApi.PostAsync("/web-signin", new JsonObject { ["purpose"] = "designer", ["platform"] = platform }, Life)
                    is JsonObject r && PosDesignJson.Str(r["code"]) is { Length: > 0 } code)
                return (url + "#code=" + Uri.EscapeDataString(code), false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            _log.Warn("pos.design", "код входа в конструктор", ex);
        }
        return (url, true);
    }

    /// Конструктор открыт в браузере: время пишется в журнал вместе с прошлым открытием.
    public void MarkDesignerOpened()
    {
        var before = _designerOpenedAt;
        _designerOpenedAt = DateTimeOffset.UtcNow;
        _log.Info("pos.design", before is { } b ? $"конструктор открыт (прошлый раз {b:u})" : "конструктор открыт");
    }
}
