using Avalonia;
using Avalonia.Controls;

namespace Garvora.UI.Theme;

/// <summary>Touch targets, the larger look, high contrast and the tile corner radius.</summary>
public sealed record PosThemeOptions(bool Touch, bool Large, bool ContrastHigh, double? TileRadius);

/// <summary>What <see cref="PosTheme.Apply"/> did with the requested accent.</summary>
public readonly record struct PosThemeApplyResult(bool AccentApplied, bool AccentRejected);

/// <summary>
/// The till's scheme in force: resolves the requested scheme and accent, writes its resources into
/// the application and tells listeners.
/// </summary>
public static class PosTheme
{
    // Акцент заведения ниже 3:1 к поверхности не читается — такой отклоняется.
    private const double MinAccentContrast = 3.0;

    public static GarvoraPosTheme Current { get; private set; } = GarvoraPosThemes.Light;

    public static PosThemeOptions Options { get; private set; } = new(true, false, false, null);

    public static event EventHandler? Changed;

    public static PosThemeApplyResult Apply(string? id, string? @base, uint? accent, PosThemeOptions options)
    {
        var theme = GarvoraPosThemes.Resolve(id, @base);
        bool applied = false, rejected = false;
        if (accent is { } a)
        {
            if (PosScreenTheme.Contrast(a & 0xFFFFFFu, theme.BgSurface & 0xFFFFFFu) >= MinAccentContrast)
            {
                theme = theme with { Accent = 0xFF000000u | a, OnAccent = 0xFF000000u | PosScreenTheme.OnAccent(a) };
                applied = true;
            }
            else
            {
                rejected = true;
            }
        }

        Current = theme;
        Options = options;
        if (Application.Current is { } app)
        {
            app.RequestedThemeVariant = theme.IsDark ? Avalonia.Styling.ThemeVariant.Dark : Avalonia.Styling.ThemeVariant.Light;
            Write(app.Resources, theme, options);
        }
        Changed?.Invoke(null, EventArgs.Empty);
        return new PosThemeApplyResult(applied, rejected);
    }

    internal static void Write(IResourceDictionary resources, GarvoraPosTheme theme, PosThemeOptions options)
    {
        foreach (var r in PosThemeResources.For(theme, options))
            resources[r.Key] = r.Value;
    }
}
