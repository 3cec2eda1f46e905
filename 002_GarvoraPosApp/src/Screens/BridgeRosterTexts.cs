using Garvora.Device.Bridge;
using Garvora.UI.Localization;

namespace Garvora.Pos.App.Screens;

/// <summary>Bridge device rows: glyph, role name and health text, in Russian or English by interface language.</summary>
internal static class BridgeRosterTexts
{
    private static bool Ru => GarvoraLanguage.Current.StartsWith("ru", StringComparison.OrdinalIgnoreCase);

    public static string Glyph(string role) => role switch
    {
        "fiscal" => "🧾",
        "terminal" => "💳",
        "printer" => "🖨",
        "scale" => "⚖️",
        "drawer" => "💰",
        _ => "🔌",
    };

    public static string Role(string role) => role switch
    {
        "fiscal" => Ru ? "Касса (ККТ)" : "Fiscal register",
        "terminal" => Ru ? "Платёжный терминал" : "Card terminal",
        "printer" => Ru ? "Принтер" : "Printer",
        "scale" => Ru ? "Весы" : "Scale",
        "drawer" => Ru ? "Денежный ящик" : "Cash drawer",
        _ => role,
    };

    /// <summary>The role, and the device id when the name does not already say it.</summary>
    public static string Subtitle(BridgeRosterDevice d)
        => d.Id.Length > 0 && !d.Name.Contains(d.Id, StringComparison.OrdinalIgnoreCase) ? Role(d.Role) + " · " + d.Id : Role(d.Role);

    /// <summary>Null for an unknown health: no pill is shown.</summary>
    public static string? Health(BridgeDeviceHealth health) => health switch
    {
        BridgeDeviceHealth.Ok => Ru ? "Работает" : "Working",
        BridgeDeviceHealth.Degraded => Ru ? "С ошибками" : "Degraded",
        BridgeDeviceHealth.Failed => Ru ? "Не работает" : "Failed",
        _ => null,
    };
}
