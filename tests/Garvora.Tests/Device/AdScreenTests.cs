/*
 * Runs ad-screen operations for one location through the staff API after a real sign-in. The
 * content JSON is stored under the ad-screen bucket and loaded into a state. Batches of pause,
 * exclude, include and enable operations then change it, and the returned state is checked at
 * chosen instants. A cashier's batch is refused and leaves the state as it was. A second test
 * derives the form factor from the screen's short side and touch input.
 */
using System.Text;
using Garvora.Auth;
using Garvora.Core.Staff;
using Garvora.Device;
using Garvora.Platform.Linux.Secrets;
using Garvora.Pos.Catalog;
using Garvora.Pos.Service.AdScreen;
using Xunit;

namespace Garvora.Tests.Device;

/// <summary>The location's ad screens from the till against the cloud stand-in; the device's form factor.</summary>
public sealed class AdScreenTests : IAsyncLifetime
{
    /// <summary>
    /// Each test gets its own till, because xUnit builds a new class instance per test and runs
    /// InitializeAsync for it.
    /// </summary>
    private SignedIn _till = null!;

    public async Task InitializeAsync() => _till = await SignedIn.StartAsync("ads");

    public async Task DisposeAsync() => await _till.DisposeAsync();

    private async Task<(StaffApi Api, AuthServices Auth)> SignInAsync(string email)
    {
        var auth = await _till.SignInAsync(email, email);
        return (_till.Staff(auth), auth);
    }

    [Fact]
    public async Task ManagerPausesAScreenAndTakesAnItemOffWhileACashierOnlyReads()
    {
        var (api, auth) = await SignInAsync("manager@example.test");
        var content = """
            {"monitors":[{"id":"m1","name":"Hall"},{"id":"m2","name":"Window"}],
             "items":[{"id":"latte","title":"Latte","type":"drink","price":"250","media":{"kind":"video","url":"ads/latte.mp4","durationSec":15}},
                      {"id":"bun","title":"Bun","type":"food","price":"90","media":{"kind":"image","url":"ads/bun.jpg","durationSec":8}}]}
            """;
        await auth.Sessions.Storage().PutBytesAsync("ad-screen", "loc1.json", Encoding.UTF8.GetBytes(content), CancellationToken.None);
        var client = new AdScreenClient(api);
        var state = await client.LoadAsync("loc1", CancellationToken.None);
        // Before any operation both items show on both monitors, so each monitor has two slides.
        Assert.All(state.Monitors, m => Assert.Equal(2, m.Slides));

        var now = DateTimeOffset.Now;
        var (done, after) = await client.RunAsync("loc1", state, [
            AdScreenLogic.PauseOp("m1", AdScreenLogic.UntilFor(AdDuration.Hour, now), "inspection"),
            AdScreenLogic.ExcludeOp("latte", null, AdScreenLogic.UntilFor(AdDuration.Day, now), "sold_out"),
            AdScreenLogic.ExcludeOp("bun", "m2", now.AddMinutes(-1), "other"),
        ], CancellationToken.None);
        Assert.IsType<AdOpsOutcome.Done>(done);
        // The hour's pause holds now but not two hours later, and m2 was never paused.
        Assert.Equal(AdMonitorStatus.Paused, after.StatusOf(after.Monitors[0], DateTimeOffset.UtcNow));
        Assert.Equal(AdMonitorStatus.Playing, after.StatusOf(after.Monitors[0], DateTimeOffset.UtcNow.AddHours(2)));
        Assert.Equal(AdMonitorStatus.Playing, after.StatusOf(after.Monitors[1], DateTimeOffset.UtcNow));
        // The latte is off every screen till the day ends; the bun's mark has already run out.
        Assert.Equal("latte", Assert.Single(after.LiveExclusions(DateTimeOffset.UtcNow)).ItemId);
        // Only the latte is excluded, on every monitor, so each monitor is down to one slide.
        Assert.All(after.Monitors, m => Assert.Equal(1, m.Slides));

        var (cashierApi, _) = await SignInAsync("cashier@example.test");
        var (refused, kept) = await new AdScreenClient(cashierApi).RunAsync("loc1", after, [AdScreenLogic.IncludeOp("latte", null)], CancellationToken.None);
        Assert.Equal(new AdOpsOutcome.Rejected("forbidden", 403), refused);
        // A refused batch hands back the very state object it was given.
        Assert.Same(after, kept);

        (_, after) = await client.RunAsync("loc1", after, [AdScreenLogic.IncludeOp("latte", null), AdScreenLogic.SetEnabledOp("m2", false)], CancellationToken.None);
        Assert.Empty(after.LiveExclusions(DateTimeOffset.UtcNow));
        // A disabled monitor reports Off, not Paused.
        Assert.Equal(AdMonitorStatus.Off, after.StatusOf(after.Monitors[1], DateTimeOffset.UtcNow));
    }

    [Fact]
    public void FormFactorFollowsTouchAndTheScreensShortSide()
    {
        // A 480 short side without touch is still desktop. With touch, 768 gives cash and 480
        // gives compact.
        Assert.Equal(PosFormFactor.Desktop, PosFormFactors.Of(480, false));
        Assert.Equal(PosFormFactor.Cash, PosFormFactors.Of(768, true));
        Assert.Equal(PosFormFactor.Compact, PosFormFactors.Of(480, true));
        // An explicit false wins over the touch detector, and null defers to it.
        Assert.False(PosFormFactors.TouchInput(false, () => true));
        Assert.True(PosFormFactors.TouchInput(null, () => true));
    }
}
