namespace Garvora.Pos.Host;

/// <summary>Закрытие смены в настройках точки: допуск расхождения пересчёта.</summary>
public sealed partial class TakingLocationSettings
{
    /// <summary>Допуск расхождения наличных при закрытии ("cashTolerance", в валюте точки); null — точка его не задала
    /// или настройки не прочитаны.</summary>
    public double? CountToleranceOf(string? locationId) =>
        locationId is not null && _loaded.TryGetValue(locationId, out var o) ? (double?)o["cashTolerance"] : null;
}
