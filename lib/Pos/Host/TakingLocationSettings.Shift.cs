namespace Garvora.Pos.Host;

public sealed partial class TakingLocationSettings
{
    /// <summary>Слепое закрытие смены у точки ("blindClose": true): кассир без права одобрения не видит ожидаемую
    /// наличность; без ключа или до чтения настроек — выключено.</summary>
    public bool BlindShiftCloseOf(string? locationId) =>
        locationId is not null && _loaded.TryGetValue(locationId, out var o) && (bool?)o["blindClose"] == true;
}
