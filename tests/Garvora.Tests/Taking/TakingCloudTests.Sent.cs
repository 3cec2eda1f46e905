/*
 * Tests that a change to a line already sent to the kitchen recomputes the order's percent and
 * coupon discounts on the new subtotal. The result stored at the cloud must match the total the
 * till shows.
 */
using Garvora.Pos.OrderLifecycle;
using Garvora.Pos.Taking;
using Xunit;

namespace Garvora.Tests.Taking;

public sealed partial class TakingCloudTests
{
    [Fact]
    public async Task AVoidedSentLineTakesTheOrdersPercentAndCouponDiscountAlongToTheCloud()
    {
        var (ctl, orders) = await TillAsync("till-1");
        ctl.OpenItemOptions(ctl.MenuItem("it-croissant")!);
        ctl.OpenItemOptions(ctl.MenuItem("it-croissant")!);
        Assert.Null(await ctl.ApplyCheckDiscountAsync(new PosCheckDiscountRule { Value = 10 }));
        Assert.IsType<PosCouponResult.Applied>(await ctl.ApplyCouponCodeAsync("MINUS100"));
        var id = (await ctl.SaveAsync(default, sendKitchen: true, keepOpen: true))!.OrderId;
        // Every void request is answered with a reason and the waste disposition.
        ctl.VoidGate = (_, _) => Task.FromResult<VoidAnswer?>(new VoidAnswer("Гость отказался", VoidDisposition.Waste));
        // Both croissant taps make one line, so voiding it removes 360 and leaves only the two
        // espressos' 300.
        var croissant = ctl.Taking.Value.SentLines.Single(l => l.ItemId == "it-croissant");
        Assert.Equal(LifecycleOutcome.Synced, (await ctl.TransitionLineAsync(croissant.LineId, "cancelled")).Outcome);

        // 300 less 10 % of 300 and the coupon's 100, as the till shows it (not 10 % of the old 660).
        await orders.RefreshAsync(default);
        var saved = orders.Orders.Single(o => o.OrderId == id);
        // 300 less 10 % (30) and the coupon's 100 gives a total of 170 and a discount of 130.
        Assert.Equal((170d, 130d, 170d), (saved.TotalAmount, saved.DiscountAmount, ctl.Taking.Value.Total));
    }

    [Fact]
    public async Task ADiscountOnASentLineTakesTheOrdersPercentDiscountAlongToTheCloud()
    {
        var (ctl, orders) = await TillAsync("till-1");
        Assert.Null(await ctl.ApplyCheckDiscountAsync(new PosCheckDiscountRule { Value = 8 }));
        var id = (await ctl.SaveAsync(default, sendKitchen: true, keepOpen: true))!.OrderId;
        // SentLines[0] is the two espressos' 300, and 5 % off it leaves 285.
        Assert.True((await ctl.SetLineDiscountAsync(ctl.Taking.Value.SentLines[0].LineId, new PosCheckDiscountRule { Value = 5 })).Ok);

        // 285 less 8 % of it, as the till shows it (not 8 % of the old 300).
        await orders.RefreshAsync(default);
        var saved = orders.Orders.Single(o => o.OrderId == id);
        // 8 % of 285 is 22.8, so the stored total and the till's total are both 262.2.
        Assert.Equal((262.2, 22.8, 262.2), (saved.TotalAmount, saved.DiscountAmount, ctl.Taking.Value.Total));
    }
}
