using Garvora.Pos.OrderLifecycle;
using Xunit;

namespace Garvora.Tests.Taking;

public sealed partial class TakingCloudTests
{
    [Fact]
    public async Task ClosedOrderIsReopenedAtTheCloudAndComesBackForAdding()
    {
        var (ctl, orders) = await TillAsync("till-1");
        var id = (await ctl.SubmitTicketAsync(default)).OrderId!;
        ctl.StartAddItems(orders.Orders.Single(o => o.OrderId == id));
        Assert.True((await ctl.CompleteNoPaymentAsync(default)).Ok);
        await orders.RefreshAsync(default);

        var closed = Assert.Single(ctl.ReopenCandidates(40), o => o.OrderId == id);
        var (res, plan) = await ctl.PlanReopenAsync(closed, default);
        Assert.Equal(LifecycleOutcome.Done, res.Outcome);
        Assert.Equal(LifecycleOutcome.Synced, (await ctl.ReopenAsync(plan!, null, default)).Outcome);
        Assert.Equal((id, "open"), (ctl.Taking.Value.TargetOrder?.OrderId, ctl.Taking.Value.TargetOrder?.Status));
        await orders.RefreshAsync(default);
        Assert.Equal("open", orders.Orders.Single(o => o.OrderId == id).Status);
        Assert.DoesNotContain(ctl.ReopenCandidates(40), o => o.OrderId == id);
    }
}
