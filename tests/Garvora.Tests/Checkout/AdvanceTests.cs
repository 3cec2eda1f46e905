/*
 * Takes an advance on an open order of 1000 through the till's pay controller. A second call under
 * the same draft key counts once. The quote's Prior and Remaining follow the recorded amount, and
 * a card advance without a terminal is refused with nothing recorded.
 */
using Garvora.Pos.Money.Advance;
using Xunit;

namespace Garvora.Tests.Checkout;

public sealed partial class CheckoutTests
{
    [Fact]
    public async Task AdvanceRetriedUnderTheSameKeyIsTakenOnce()
    {
        var order = await OpenOrderAsync(1000);
        var ctl = PayController();
        var q = (await ctl.PrepareAdvanceAsync(order, default)).Quote!;
        Assert.Equal(1000, q.Remaining);
        var key = PosAdvances.NewDraftKey(TimeProvider.System);
        Assert.True((await ctl.TakeAdvanceAsync(q, 300, "cash", "shift-1", key, "Аванс", null, default)).Signalled);
        Assert.True((await ctl.TakeAdvanceAsync(q, 300, "cash", "shift-1", key, "Аванс", null, default)).Signalled);

        // Both calls reported Signalled, but only one 300 was recorded: Prior is 300 and Remaining
        // is 1000 - 300 = 700.
        var after = (await ctl.PrepareAdvanceAsync(order, default)).Quote!;
        Assert.Equal(300, after.Prior);
        Assert.Equal(700, after.Remaining);
        // A card advance with no terminal behind the till is refused, nothing recorded.
        Assert.True((await ctl.TakeAdvanceAsync(after, 100, "card", "shift-1", "k2", "Аванс", null, default)).Refused);
        Assert.Equal(700, (await ctl.PrepareAdvanceAsync(order, default)).Quote!.Remaining);
    }
}
