namespace Garvora.Auth;

/// <summary>Настройки владельца, которые касса берёт у входа: принтер этикеток (id устройства моста; null — принтер
/// этикеток моста по умолчанию).</summary>
public sealed record OwnerSettings(string? GarvoraLabelPrinter)
{
    public static readonly OwnerSettings None = new((string?)null);
}

public sealed partial class SessionManager
{
    /// <summary>Настройки владельца текущего входа.</summary>
    public OwnerSettings OwnerSettings { get; set; } = OwnerSettings.None;
}
