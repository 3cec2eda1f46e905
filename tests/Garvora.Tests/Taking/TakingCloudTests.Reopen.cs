/*
 * Tests reopening closed bills and adding to them against the cloud. A completed order goes back
 * to "open" and drops out of the reopen candidates. A reopened bill keeps its check discount and
 * coupon for the lines added to it. A bill reopened while the cloud was down still saves its
 * earlier lines once the cloud is back.
 */
using Garvora.Pos.OrderLifecycle;
using Garvora.Pos.Taking;
using Xunit;

namespace Garvora.Tests.Taking;

public sealed partial class TakingCloudTests
{
    [Fact]
    public async Task ClosedOrderIsReopenedAtTheCloudAndComesBackForAdding()
    {
        var (ctl, orders) = await TillAsync("till-1");
        // The ticket from TillAsync holds two espressos, and submitting it gives the order id that
        // is followed through the test.
        var id = (await ctl.SubmitTicketAsync(default)).OrderId!;
        ctl.StartAddItems(orders.Orders.Single(o => o.OrderId == id));
        // Completing the order without payment is what makes it closed and so eligible for
        // reopening.
        Assert.True((await ctl.CompleteNoPaymentAsync(default)).Ok);
        // The list is refreshed so that ReopenCandidates sees the order with its closed status.
        await orders.RefreshAsync(default);

        var closed = Assert.Single(ctl.ReopenCandidates(40), o => o.OrderId == id);
        // Reopening takes two steps: PlanReopenAsync must report Done and return a plan, and only
        // ReopenAsync with that plan syncs the change to the cloud.
        var (res, plan) = await ctl.PlanReopenAsync(closed, default);
        Assert.Equal(LifecycleOutcome.Done, res.Outcome);
        Assert.Equal(LifecycleOutcome.Synced, (await ctl.ReopenAsync(plan!, null, default)).Outcome);
        Assert.Equal((id, "open"), (ctl.Taking.Value.TargetOrder?.OrderId, ctl.Taking.Value.TargetOrder?.Status));
        await orders.RefreshAsync(default);
        Assert.Equal("open", orders.Orders.Single(o => o.OrderId == id).Status);
        // Once the order is open again, it is no longer offered for reopening.
        Assert.DoesNotContain(ctl.ReopenCandidates(40), o => o.OrderId == id);
    }

    [Fact]
    public async Task AReopenedBillKeepsItsCheckDiscountAndCouponForTheLinesAdded()
    {
        var (ctl, _) = await TillAsync("till-1");
        ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);
        ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);
        Assert.Null(await ctl.ApplyCheckDiscountAsync(new PosCheckDiscountRule { Value = 10 }));
        Assert.IsType<PosCouponResult.Applied>(await ctl.ApplyCouponCodeAsync("MINUS100"));
        // Four espressos (two from TillAsync and two added here) make 600. Less 10 % that is 540,
        // and less the coupon's 100 it is 440, which is asserted once the reopened bill has
        // loaded.
        ctl.StartAddItems((await ctl.SaveAsync(default, sendKitchen: false, keepOpen: false))!);
        // Waits up to 500 × 10 ms while the reopened bill loads its lines from the cloud.
        for (var i = 0; i < 500 && ctl.Taking.Value.Loading; i++) await Task.Delay(10);
        Assert.Equal(440, ctl.Taking.Value.Total);

        // 750 less 10 % and the coupon's 100.
        ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);
        var saved = (await ctl.SaveAsync(default, sendKitchen: false, keepOpen: false))!;
        Assert.Equal(575, saved.TotalAmount);

        // Leaving the bill again releases nothing: the coupon stays the order's.
        ctl.StartAddItems(saved);
        // Waits until the coupon has loaded back onto the bill, so that discarding is tested with
        // the coupon present.
        for (var i = 0; i < 500 && ctl.Taking.Value.Coupon is null; i++) await Task.Delay(10);
        ctl.DiscardTicket();
        Assert.Null(ctl.CouponRelease);
    }

    [Fact]
    public async Task ABillReopenedWhileTheCloudWasDownReadsItsLinesBeforeItIsSaved()
    {
        var (ctl, _) = await TillAsync("till-1");
        ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);
        ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);
        Assert.Null(await ctl.ApplyCheckDiscountAsync(new PosCheckDiscountRule { Value = 10 }));
        Assert.IsType<PosCouponResult.Applied>(await ctl.ApplyCouponCodeAsync("MINUS100"));
        var order = (await ctl.SaveAsync(default, sendKitchen: false, keepOpen: false))!;
        // The cloud is stopped before StartAddItems, so the bill is reopened while the cloud
        // cannot answer.
        await _till.StopCloudAsync();
        ctl.StartAddItems(order);
        for (var i = 0; i < 500 && ctl.Taking.Value.Loading; i++) await Task.Delay(10);
        ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);

        // The cloud is back: «Повторить» saves 750 less 10 % and the coupon's 100, not the new line alone.
        await _till.RestartCloudAsync();
        // 575 is five espressos' 750, less 10 % (675) and less 100, so the four earlier lines were
        // included in the save.
        Assert.Equal(575, (await ctl.SaveAsync(default, sendKitchen: false, keepOpen: false))!.TotalAmount);
    }
}
