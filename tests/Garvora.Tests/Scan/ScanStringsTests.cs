using Garvora.Scan.Windows.Strings;
using Garvora.UI.Localization;
using Xunit;

namespace Garvora.Tests.Scan;

public class ScanStringsTests
{
    [Fact]
    public void Speed_line_is_filled_in_russian_and_english()
    {
        var before = GarvoraLanguage.Override;
        try
        {
            GarvoraLanguage.SetOverride("ru");
            Assert.Equal("Скорость в норме: 120 мс", ScanStrings.CheckSpeedOk(120));
            GarvoraLanguage.SetOverride("en");
            Assert.Equal("Speed is fine: 120 ms", ScanStrings.CheckSpeedOk(120));
        }
        finally
        {
            GarvoraLanguage.SetOverride(before);
        }
    }
}
