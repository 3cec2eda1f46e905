namespace Garvora.UI.Localization;

/// <summary>
/// One interface language: its two-letter code (the culture the resources are looked up under)
/// and its name as the language calls itself, for pickers.
/// </summary>
public sealed record GarvoraLanguageInfo(string Code, string Name);
