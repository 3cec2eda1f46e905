/*
 * Checks that a chosen language goes through the Persist hook into a preferences file, is loaded
 * back over a store's defaults, and that an unparsable file loads the defaults. The global
 * language state is saved first and restored in finally.
 */
using Garvora.UI.Localization;
using Garvora.UI.Preferences;
using Xunit;

// The interface language is process-wide: tests that switch it (here and in Scan) must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garvora.Tests.UI;

public class UiPreferencesTests
{
    [Fact]
    public void A_chosen_language_is_saved_and_wins_at_the_next_start()
    {
        var path = Path.Combine(Path.GetTempPath(), "garvora-ui-" + Guid.NewGuid().ToString("N") + ".json");
        var before = GarvoraLanguage.Override;
        var persist = GarvoraLanguage.Persist;
        try
        {
            var store = new UiPreferencesStore(path, new UiPreferences(ThemeChoice.System, UiDensity.Comfortable, null));
            // Persist writes the choice into the temp file while keeping the other settings as
            // loaded.
            GarvoraLanguage.Persist = code => store.Save(store.Load() with { Language = code });
            // The choice en-US becomes the language code en.
            GarvoraLanguage.Choose("en-US");
            Assert.Equal("en", GarvoraLanguage.Current);

            GarvoraLanguage.SetOverride(null);
            // This store's defaults, Dark and Large, do not show up, because the saved file
            // supplies theme, density and language.
            var saved = new UiPreferencesStore(path, new UiPreferences(ThemeChoice.Dark, UiDensity.Large, null)).Load();
            Assert.Equal(new UiPreferences(ThemeChoice.System, UiDensity.Comfortable, "en"), saved);
            GarvoraLanguage.SetOverride(saved.Language);
            Assert.Equal("English", GarvoraLanguage.CurrentInfo.Name);

            // Испорченный файл — настройки по умолчанию, а не падение при старте.
            File.WriteAllText(path, "{ not json");
            Assert.Equal(ThemeChoice.Dark, new UiPreferencesStore(path, new UiPreferences(ThemeChoice.Dark, UiDensity.Large, null)).Load().Theme);
        }
        finally
        {
            GarvoraLanguage.Persist = persist;
            GarvoraLanguage.SetOverride(before);
            File.Delete(path);
        }
    }
}
