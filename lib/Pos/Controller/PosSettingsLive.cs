using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Controller;

/// <summary>
/// Настройки точек вживую: сообщение «настройки точки сменились» (с другой кассы через ленту облака или после своей
/// записи) перечитывает вид экрана точки, если его ревизия новее уже применённой; свои правки вида устройства
/// применяются сразу.
/// </summary>
public sealed class PosSettingsLive(PosOrderController controller)
{
    public const string SettingsChanged = "pos.settings.changed";
    private readonly ConcurrentDictionary<string, long> _applied = new(StringComparer.Ordinal);

    /// <summary>Вид точки перечитан (id точки; null — точка чека).</summary>
    public event Action<string?>? Changed;

    /// <summary>
    /// Сообщение ленты настроек: {"file", "locationId", "rev", "sections", "by"}. Сообщение о ревизии, которую касса уже
    /// применила, и сообщения других видов пропускаются.
    /// </summary>
    public void OnMessage(string type, JsonObject message)
    {
        if (type != SettingsChanged || (string?)message["locationId"] is not { Length: > 0 } loc) return;
        if ((long?)message["rev"] is { } rev)
        {
            if (_applied.TryGetValue(loc, out var done) && done >= rev) return;
            NoteApplied(loc, rev);
        }
        controller.ReapplyViewSettings(loc);
        Changed?.Invoke(loc);
    }

    /// <summary>Касса сама записала ревизию <paramref name="rev"/> настроек точки: эхо этой ревизии не перечитывается.</summary>
    public void NoteApplied(string locationId, long rev) =>
        _applied.AddOrUpdate(locationId, rev, (_, old) => Math.Max(old, rev));

    /// <summary>Правки вида этого устройства сменились: вид точки чека применяется заново.</summary>
    public void OverridesChanged()
    {
        controller.ReapplyViewSettings();
        Changed?.Invoke(null);
    }
}
