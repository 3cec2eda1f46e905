namespace Garvora.Pos.Host;

/// <summary>Закрытие смены в настройках точки: слепое закрытие, допуск расхождения пересчёта.</summary>
public sealed partial class TakingLocationSettings
{
    /// <summary>Слепое закрытие смены у точки ("blindClose": true): кассир без права одобрения не видит ожидаемую
    /// наличность; без ключа или до чтения настроек — выключено.</summary>
    public bool BlindShiftCloseOf(string? locationId) =>
        locationId is not null && _loaded.TryGetValue(locationId, out var o) && (bool?)o["blindClose"] == true;

    /// <summary>Допуск расхождения наличных при закрытии ("cashTolerance", в валюте точки); null — точка его не задала
    /// или настройки не прочитаны.</summary>
    public double? CountToleranceOf(string? locationId) =>
        locationId is not null && _loaded.TryGetValue(locationId, out var o) ? (double?)o["cashTolerance"] : null;
}
