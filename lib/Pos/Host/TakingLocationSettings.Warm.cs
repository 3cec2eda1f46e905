namespace Garvora.Pos.Host;

public sealed partial class TakingLocationSettings
{
    /// <summary>То же чтение настроек точки; ожидание прерывается вместе с сессией.</summary>
    public Task WarmAsync(string locationId, CancellationToken ct) => WarmAsync(locationId).WaitAsync(ct);
}
