namespace Garvora.UI.Localization;

/// <summary>
/// The languages every string table carries. The first one is the language of the neutral
/// resources, the one a missing translation falls back to.
/// </summary>
public static class GarvoraLanguages
{
    private static readonly GarvoraLanguageInfo Russian = new("ru", "Русский");
    private static readonly GarvoraLanguageInfo English = new("en", "English");

    /// <summary>Order here is the order of the language pickers.</summary>
    public static readonly GarvoraLanguageInfo[] All = [Russian, English];
}
