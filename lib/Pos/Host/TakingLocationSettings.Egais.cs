namespace Garvora.Pos.Host;

/// <summary>ЕГАИС в настройках точки: раздел "egais".</summary>
public sealed partial class TakingLocationSettings
{
    /// <summary>Раздел "egais" как он записан; null — раздела нет.</summary>
    public string? EgaisOf(string? locationId) => Section(locationId, "egais")?.ToJsonString();
}
