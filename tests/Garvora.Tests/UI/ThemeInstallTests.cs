/*
 * Installs the theme, applies the light POS theme, and checks that a primary button's chrome
 * border is painted in the current accent text colour at height 48. It then applies dark with
 * Large and checks that the same button follows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.VisualTree;
using Garvora.UI.Preferences;
using Garvora.UI.Theme;
using Xunit;

namespace Garvora.Tests.UI;

public class ThemeInstallTests
{
    [AvaloniaFact]
    public void A_primary_button_is_drawn_by_the_scheme_in_force_and_follows_a_switch()
    {
        GarvoraTheme.Install(Application.Current!, new UiPreferences(ThemeChoice.Light, UiDensity.Comfortable, null));
        var options = new PosThemeOptions(true, false, false, null);
        PosTheme.Apply("light", "light", null, options);

        var button = new Button { Content = "Оплатить" }.Pos("Pos.Button.Primary");
        var window = new Window { Content = button };
        window.Show();
        // The brush is read from the template part named PosChrome, which exists only after the
        // window is shown and the template is applied.
        var chrome = button.GetVisualDescendants().OfType<Border>().Single(b => b.Name == "PosChrome");
        Assert.Equal(Color.FromUInt32(PosTheme.Current.AccentText), ((ISolidColorBrush)chrome.Background!).Color);
        Assert.Equal(48, button.MinHeight);

        PosTheme.Apply("dark", "dark", null, options with { Large = true });
        // The chrome border found before the switch is checked again, so the new colour must reach
        // the existing control.
        Assert.Equal(Color.FromUInt32(PosTheme.Current.AccentText), ((ISolidColorBrush)chrome.Background!).Color);
        Assert.True(GarvoraTheme.IsDark);
        Assert.Equal(55.2, button.MinHeight);
        window.Close();
    }
}
