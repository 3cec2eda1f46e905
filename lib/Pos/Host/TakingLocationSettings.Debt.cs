namespace Garvora.Pos.Host;

public sealed partial class TakingLocationSettings
{
    /// <summary>Лимит долга гостя у точки в копейках: {"debt": {"limitMinor": 500000}}; без раздела — без лимита.
    /// Настройки не прочитаны — читаются сейчас.</summary>
    public async Task<long?> DebtLimitOfAsync(string locationId, CancellationToken ct)
    {
        if (!IsLoaded(locationId)) await WarmAsync(locationId, ct);
        return (long?)Section(locationId, "debt")?["limitMinor"];
    }
}
