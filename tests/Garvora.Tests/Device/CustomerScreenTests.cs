/*
 * Checks which monitor the customer screen takes and which phase it shows as a sale goes on. Pick
 * gets the monitor list, the till's id and flags, and returns the chosen monitor with a state. The
 * stage is fed each input with the site's thanks settings and a fixed instant. The picture builder
 * then reports the phase it would draw.
 */
using Garvora.Pos.Display;
using Xunit;

namespace Garvora.Tests.Device;

/// <summary>The customer screen's rules: which monitor it takes and which phase it shows as the sale goes on.</summary>
public sealed class CustomerScreenTests
{
    [Fact]
    public void PicksTheNonTouchSecondMonitorAndFollowsTicketPaymentThanks()
    {
        // The two trailing flags are given by position. The till and kitchen monitors both have
        // the first one set, and of the rest only the counter monitor qualifies.
        PosMonitor till = new("HDMI-1", 0, 0, 1920, 1080, true, true), kitchen = new("DP-1", 1920, 0, 1920, 1080, false, true),
            counter = new("DP-2", 3840, 0, 1280, 800, false, false);
        Assert.Equal((counter, CustomerScreenState.Active), CustomerScreen.Pick([till, kitchen, counter], till.Id, true, null, false, false));
        Assert.Equal((null, CustomerScreenState.NoExtendedMonitor), CustomerScreen.Pick([till, kitchen], till.Id, true, null, false, false));
        // A true last argument gives Mirrored, and a false third argument gives Off, both with no
        // monitor.
        Assert.Equal((null, CustomerScreenState.Mirrored), CustomerScreen.Pick([till, counter], till.Id, true, null, false, true));
        Assert.Equal((null, CustomerScreenState.Off), CustomerScreen.Pick([till, counter], till.Id, false, null, false, false));

        // The site turns thanks on for 5 seconds and has no per-device overrides.
        var site = new CustomerScreenSiteSource(new CustomerScreenConfig(true, 3, Thanks: new CustomerScreenThanks(true, 5, null)),
            new Dictionary<string, CustomerScreenConfig>());
        CustomerScreenInput Input(bool paying, params string[] lines) => CustomerScreenInput.Of(lines, paying, false, site, null, "Cafe", "ru", null);
        var stage = new CustomerScreenStage();
        var now = DateTimeOffset.UtcNow;
        string Phase(CustomerScreenInput input)
        {
            var thanks = site.Resolve(null, CustomerScreenSupport.LinuxPos).Config!.Thanks!;
            stage.Next(input, thanks.On, thanks.Seconds ?? 5, now);
            return CustomerScreenPictures.Build(input, stage.Phase, CustomerScreenSupport.LinuxPos, "dark", "dark", _ => null,
                CustomerScreenTexts.For("ru").Thanks).Phase;
        }

        Assert.Equal("ticket", Phase(Input(false, "1× Tea\t100.00", "Total\t100.00")));
        Assert.Equal("payment", Phase(Input(true, "1× Tea\t100.00", "Total\t100.00")));
        Assert.Equal("thanks", Phase(Input(false)));
        // Thanks started at now, so a tick at 4 s keeps it, while the tick at 5 s ends it, returns
        // true and leaves idle.
        Assert.False(stage.Tick(now.AddSeconds(4)));
        Assert.True(stage.Tick(now.AddSeconds(5)));
        Assert.Equal("idle", stage.Phase);
        // A ticket cleared without a payment goes straight back to the idle screen.
        Phase(Input(false, "1× Tea\t100.00", "Total\t100.00"));
        Assert.Equal("idle", Phase(Input(false)));
    }
}
