using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garvora.UI.Preferences;

/// <summary>Light or dark interface; System follows the desktop.</summary>
public enum ThemeChoice
{
    System = 0,
    Light = 1,
    Dark = 2,
}

/// <summary>Control size: the normal one and a larger one.</summary>
public enum UiDensity
{
    Comfortable = 0,
    Large = 1,
}

/// <summary>The interface preferences of this device; Language null means "as on the device".</summary>
public sealed record UiPreferences(ThemeChoice Theme, UiDensity Density, string? Language);

/// <summary>
/// ui-preferences.json. Load gives the defaults when the file is missing or unreadable; Save
/// replaces the file whole.
/// </summary>
public sealed class UiPreferencesStore(string path, UiPreferences defaults)
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public UiPreferences Load()
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<UiPreferences>(File.ReadAllText(path), Json) ?? defaults
                : defaults;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            return defaults;
        }
    }

    public void Save(UiPreferences preferences)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(preferences, Json));
        File.Move(tmp, path, overwrite: true);
    }
}
