/*
 * Checks how the till's theme is picked from the site's theme and the device's own choice, and
 * that an accent colour too pale to read on the surface is refused.
 */
using Avalonia.Headless.XUnit;
using Garvora.UI.Theme;
using Xunit;

namespace Garvora.Tests.UI;

public class PosThemeTests
{
    private static readonly string[] Known = [.. GarvoraPosThemes.All.Select(t => t.Id)];

    [Fact]
    public void Own_theme_wins_over_the_site_and_an_unknown_site_theme_falls_back_to_its_base()
    {
        var site = new PosThemeSource("ocean", "dark", 0x0E7490u);
        // In Site mode the device's mint is ignored, and the site's ocean, which is not a known
        // theme, falls back to its base dark with the site accent.
        Assert.Equal(new PosThemeRequest("dark", "dark", 0x0E7490u), PosThemeChoice.Pick(site, new PosDeviceTheme(PosThemeMode.Site, "mint"), Known));
        // In Own mode the device's mint wins, on a light base and without the site accent.
        Assert.Equal(new PosThemeRequest("mint", "light", null), PosThemeChoice.Pick(site, new PosDeviceTheme(PosThemeMode.Own, "mint"), Known));
        Assert.Equal("dark", PosThemeChoice.SiteId(site, Known));
    }

    // Apply writes the application's resources, so it runs on the UI thread as in the app.
    [AvaloniaFact]
    public void An_accent_that_cannot_be_read_on_the_surface_is_rejected()
    {
        // The pale accent is refused, so the current theme keeps the light theme's own accent.
        var pale = PosTheme.Apply("light", "light", 0xFFF2CCu, new PosThemeOptions(true, false, false, null));
        Assert.True(pale.AccentRejected);
        Assert.Equal(GarvoraPosThemes.Light.Accent, PosTheme.Current.Accent);

        var deep = PosTheme.Apply("light", "light", 0x7C2D12u, new PosThemeOptions(true, false, false, null));
        Assert.True(deep.AccentApplied);
        Assert.Equal(0xFF7C2D12u, PosTheme.Current.Accent);
        Assert.Equal(0xFFFFFFu, PosScreenTheme.OnAccent(0x7C2D12u));
    }
}
