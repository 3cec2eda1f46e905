using System.Globalization;

namespace Garvora.UI.Localization;

/// <summary>
/// The interface language in effect: the override chosen on the till (or by --lang) when there
/// is one, else the device's language when the tables carry it, else Russian.
/// </summary>
public static class GarvoraLanguage
{
    // Снимок языка устройства до того, как кто-то поменяет культуру потока.
    private static readonly string SystemCode = FromEnvironment();

    /// <summary>The chosen language's code, or null when the device's language is followed.</summary>
    public static string? Override { get; private set; }

    /// <summary>The device's language code as the system reports it (may be one no table carries).</summary>
    public static string System => SystemCode;

    /// <summary>
    /// Saves a choice made through <see cref="Choose"/>; the app sets it to write its preferences
    /// file. Null code means "as on the device".
    /// </summary>
    public static Action<string?>? Persist { get; set; }

    /// <summary>Code of the language in effect, always one of <see cref="GarvoraLanguages.All"/>.</summary>
    public static string Current => CurrentInfo.Code;

    public static GarvoraLanguageInfo CurrentInfo =>
        Of(Override) ?? Of(SystemCode) ?? GarvoraLanguages.All[0];

    /// <summary>Culture of the language in effect, for dates and numbers in the interface.</summary>
    public static CultureInfo Culture => CultureInfo.GetCultureInfo(Current);

    /// <summary>
    /// The known language a code names, or null. Case and region are ignored: "en-US",
    /// "en_US.UTF-8" and "EN" all give English.
    /// </summary>
    public static GarvoraLanguageInfo? Of(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return null;
        string lang = code.Trim().ToLowerInvariant().Split('-', '_', '.', '@')[0];
        return Array.Find(GarvoraLanguages.All, l => l.Code == lang);
    }

    /// <summary>
    /// Sets the override for this run without saving it. An unknown code or null clears it, so
    /// the device's language applies.
    /// </summary>
    public static void SetOverride(string? code)
    {
        Override = Of(code)?.Code;
        CultureInfo.DefaultThreadCurrentUICulture = Culture;
        CultureInfo.CurrentUICulture = Culture;
    }

    /// <summary>The user's pick: applies it and hands it to <see cref="Persist"/>.</summary>
    public static void Choose(string? code)
    {
        SetOverride(code);
        Persist?.Invoke(Override);
    }

    // LANGUAGE/LC_ALL/LC_MESSAGES/LANG — в порядке, в каком их читает gettext; иначе культура процесса.
    private static string FromEnvironment()
    {
        foreach (string name in new[] { "LANGUAGE", "LC_ALL", "LC_MESSAGES", "LANG" })
        {
            string? value = Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrWhiteSpace(value))
                continue;
            string first = value.Split(':')[0].Split('_', '-', '.', '@')[0].ToLowerInvariant();
            // "C" и "POSIX" языка не называют
            if (first.Length > 0 && first != "c" && first != "posix")
                return first;
        }
        return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
    }
}
