using System.Collections.Concurrent;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
    /// <summary>Прочитанные виды экрана по точкам.</summary>
    private readonly ConcurrentDictionary<string, PosViewSettings> _views = new(StringComparer.Ordinal);

    /// <summary>Чтение вида, начатое последним <see cref="StartNewOrder"/>.</summary>
    internal Task ViewLoad { get; private set; } = Task.CompletedTask;

    /// <summary>Черновик дизайна поверх вида точки (точка, вид из файла → показываемый вид); null — вид как в файле.</summary>
    private Func<string, PosViewSettings, PosViewSettings>? _preview;

    /// <summary>Вид экрана точки (с черновиком, если он задан), если он уже прочитан; иначе null.</summary>
    public PosViewSettings? ViewFor(string? locationId) =>
        locationId is not null && _views.TryGetValue(locationId, out var v) ? _preview?.Invoke(locationId, v) ?? v : null;

    /// <summary>Ставит или снимает черновик поверх вида; чек сразу показывает вид своей точки под ним.</summary>
    public void SetViewPreview(Func<string, PosViewSettings, PosViewSettings>? preview)
    {
        _preview = preview;
        Set(t => t.Location?.Id is { } loc && ViewFor(loc) is { } v ? t with { View = v } : t);
    }

    /// <summary>Вид точки из только что записанного файла: без нового чтения из хранилища.</summary>
    public void ApplyView(string locationId, PosViewSettings view)
    {
        _views[locationId] = ForThisDevice(locationId, view);
        Set(t => t.Location?.Id == locationId ? t with { View = ViewFor(locationId)! } : t);
    }

    /// <summary>Перечитывает вид экрана точки (по умолчанию — точки чека) и кладёт его в чек.</summary>
    public void ReapplyViewSettings(string? locationId = null)
    {
        if ((locationId ?? Taking.Value.Location?.Id) is { Length: > 0 } id) _ = LoadViewAsync(id);
    }

    /// <summary>Чтения вида по точкам, по порядку начала.</summary>
    private readonly ConcurrentDictionary<string, int> _viewReads = new(StringComparer.Ordinal);

    private async Task LoadViewAsync(string locationId)
    {
        if (_services.ViewSettings is not { } source) return;
        var read = _viewReads.AddOrUpdate(locationId, 1, (_, n) => n + 1);
        try
        {
            var view = await source.LoadAsync(locationId, CancellationToken.None);
            // Чтение, начатое раньше другого, но закончившееся позже, несёт прежнюю ревизию: вид из него не кладётся.
            if (_viewReads[locationId] == read) ApplyView(locationId, view);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Прежний вид точки остаётся.
            _options.OnError?.Invoke(e, "вид экрана точки " + locationId);
        }
    }
}
