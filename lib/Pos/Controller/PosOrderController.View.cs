using System.Collections.Concurrent;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
    /// <summary>Прочитанные виды экрана по точкам.</summary>
    private readonly ConcurrentDictionary<string, PosViewSettings> _views = new(StringComparer.Ordinal);

    /// <summary>Чтение вида, начатое последним <see cref="StartNewOrder"/>.</summary>
    internal Task ViewLoad { get; private set; } = Task.CompletedTask;

    /// <summary>Вид экрана точки, если он уже прочитан; иначе null.</summary>
    public PosViewSettings? ViewFor(string? locationId) =>
        locationId is not null && _views.TryGetValue(locationId, out var v) ? v : null;

    /// <summary>Перечитывает вид экрана точки (по умолчанию — точки чека) и кладёт его в чек.</summary>
    public void ReapplyViewSettings(string? locationId = null)
    {
        if ((locationId ?? Taking.Value.Location?.Id) is { Length: > 0 } id) _ = LoadViewAsync(id);
    }

    private async Task LoadViewAsync(string locationId)
    {
        if (_services.ViewSettings is not { } source) return;
        try
        {
            var view = await source.LoadAsync(locationId, CancellationToken.None);
            _views[locationId] = view;
            Set(t => t.Location?.Id == locationId ? t with { View = view } : t);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Прежний вид точки остаётся.
            _options.OnError?.Invoke(e, "вид экрана точки " + locationId);
        }
    }
}
