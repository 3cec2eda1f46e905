using Garvora.UI.Theme;

namespace Garvora.UI.Strings;

/// <summary>The theme picker's texts in one language.</summary>
public sealed record PosThemeStrings(string Title, string Site, string Own, string OwnHint, string NowFormat, bool English)
{
    private static readonly PosThemeStrings Ru = new(
        "Тема кассы", "Как в заведении", "Своя",
        "Своя тема остаётся на этой кассе, даже когда заведение сменит свою.", "Сейчас: {0}", false);

    private static readonly PosThemeStrings En = new(
        "Till theme", "As the location", "Own",
        "An own theme stays on this till even when the location changes its theme.", "Now: {0}", true);

    /// <summary>The texts for a language code; anything but English gets Russian.</summary>
    public static PosThemeStrings For(string language) =>
        language.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? En : Ru;

    /// <summary>"Now: Dark" — the scheme the location uses now.</summary>
    public string Now(string name) => string.Format(NowFormat, name);

    /// <summary>A scheme's name in this language; an unknown id shows its English name.</summary>
    public string Name(string id, string nameEn) =>
        English ? nameEn : GarvoraPosThemes.ById(id)?.Name ?? nameEn;
}
