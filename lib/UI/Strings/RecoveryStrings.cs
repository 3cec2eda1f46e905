#pragma warning disable CS1591

using Garvora.UI.Localization;

namespace Garvora.UI.Strings;

/// <summary>
/// Strings of the recovery screens: reaching the bridge again and the support details under a failure.
/// </summary>
public static class RecoveryStrings
{
    /// <summary>The shared table for the recovery account.</summary>
    public static readonly GarvoraStringTable Table = new(typeof(RecoveryStrings).Assembly, ResourceBaseName, "recovery");

    public static string ConnectBridge => Table.Get("ConnectBridge");
    public static string CopyDetails => Table.Get("CopyDetails");
    public static string SupportDetails => Table.Get("SupportDetails");

    private const string ResourceBaseName = "Garvora.UI.Strings.RecoveryStrings";
}
