using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Garvora.UI.Preferences;

namespace Garvora.UI.Theme;

/// <summary>
/// The application-wide look: Fluent with the till's styles, the light/dark variant from the
/// preferences, and the shared resources by key.
/// </summary>
public static class GarvoraTheme
{
    private static Application? _app;

    /// <summary>The variant or the scheme changed; raised on the UI thread.</summary>
    public static event EventHandler? Changed;

    public static bool IsDark => _app?.ActualThemeVariant == ThemeVariant.Dark;

    /// <summary>Installs Fluent, the till's styles and resources, and applies the preferences.</summary>
    public static void Install(Application app, UiPreferences preferences)
    {
        _app = app;
        if (!app.Styles.OfType<FluentTheme>().Any())
            app.Styles.Add(new FluentTheme());
        app.Styles.Add(PosThemeResources.Styles.Build());
        PosTheme.Write(app.Resources, PosTheme.Current, PosTheme.Options);
        app.ActualThemeVariantChanged += (_, _) => Changed?.Invoke(null, EventArgs.Empty);
        PosTheme.Changed += (_, _) => Changed?.Invoke(null, EventArgs.Empty);
        Apply(preferences);
    }

    /// <summary>Applies the light/dark choice; System follows the desktop.</summary>
    public static void Apply(UiPreferences preferences)
    {
        if (_app is null)
            return;
        _app.RequestedThemeVariant = preferences.Theme switch
        {
            ThemeChoice.Light => ThemeVariant.Light,
            ThemeChoice.Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>The brush under <paramref name="key"/>, or transparent when no resource has it.</summary>
    public static IBrush Resource(string key) =>
        _app is not null && _app.TryFindResource(key, _app.ActualThemeVariant, out var v) && v is IBrush b
            ? b
            : Brushes.Transparent;

    /// <summary>A brush of the colour under <paramref name="key"/>.Color (or the brush itself).</summary>
    public static IBrush Color(string key) =>
        _app is not null && _app.TryFindResource(key + ".Color", _app.ActualThemeVariant, out var v) && v is Avalonia.Media.Color c
            ? new SolidColorBrush(c)
            : Resource(key);
}

/// <summary>The desktop's accessibility state.</summary>
public static class SystemTheme
{
    /// <summary>True when the platform asks for high contrast.</summary>
    public static bool IsHighContrast() =>
        Application.Current?.PlatformSettings?.GetColorValues().ContrastPreference == ColorContrastPreference.High;
}

/// <summary>Font features shared by the till's styles.</summary>
public static class GarvoraPosStyles
{
    /// <summary>Digits of one width, so amounts line up in columns.</summary>
    public static FontFeatureCollection TabularNumerals { get; } = [FontFeature.Parse("tnum")];
}

public static class PosStyleExtensions
{
    /// <summary>Gives the control one of the till's style classes (once).</summary>
    public static T Pos<T>(this T control, string styleKey) where T : StyledElement
    {
        if (!control.Classes.Contains(styleKey))
            control.Classes.Add(styleKey);
        return control;
    }
}
