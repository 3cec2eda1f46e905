using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Display;
using Garvora.Pos.Taking;
using Xunit;

namespace Garvora.Tests.Layout;

/// <summary>The order screen's layout rules: the location's profile screen, the ticket placement, the header flow,
/// another waiter's ticket on a shared terminal.</summary>
public sealed class LayoutRulesTests
{
    [Fact]
    public void ProfileScreenPlacesElementsAndTheDockTakesItsMoneyKeys()
    {
        var view = PosViewSettings.Parse("""
            {"workspaces": {"bar": {"name": "Bar", "layout": {"v": 1, "base": {"design": {
                "zones": {"ticketDock": ["payCash", "payCard"], "menuPanel": ["search", "clock"], "ticketMore": ["tips"]},
                "hidden": ["tips"]}}}}},
             "workspaceRouting": {"defaultWorkspaceId": "bar"},
             "tileLook": {"density": "compact", "nameLines": 9}}
            """);

        Assert.Equal("bar", view.Workspace.Workspace?.Id);
        Assert.True(view.Screen.HasLayout);
        Assert.False(view.Screen.Shows("tips"));
        Assert.Equal(["search", "clock"], Garvora.Pos.Host.TakingMenuPanel.Row(view, view.Screen));
        Assert.Equal(PosTileDensity.Compact, view.TileLook.Density);
        Assert.Equal(3, view.TileLook.NameLines);
        Assert.True(view.Screen.With("giftReceipt.on", true).Resolved!.Placement["giftReceipt"] == "ticketMore");

        var plan = PosTicketDock.Plan(view.Screen, new PosCommandContext(), delivery: false);
        Assert.True(plan.CompactPay && plan.SendReplaced);
        Assert.Equal(["payCash", "payCard"], plan.MoneyGroup);
        Assert.False(PosTicketDock.Plan(view.Screen, new PosCommandContext(), delivery: true).HasMoney);
        Assert.Same(PosTicketDockPlan.Legacy, PosTicketDock.Plan(PosScreenView.None, new PosCommandContext(), false));
    }

    [Fact]
    public void TicketGoesBesideOnAWideWindowUnderASheetOnAPhoneAndFallsBackWhenTheWantedSideDoesNotFit()
    {
        var env = PosWebLayoutEnv.Of(PosScreenSize.Of(null, 15.6, null), PosScreenProbe.Unknown, true, 0, 0);
        var geometry = PosTakingGeometry.Default;

        var wide = PosWebLayouts.ForTaking(geometry, 1280, 800, env, null);
        Assert.Equal(PosTicketPlacement.AtSide, wide.Placement);
        Assert.Equal(435, wide.TicketWidth);
        Assert.Equal(1280 - 435 - 1, wide.MenuWidth);

        var phone = PosWebLayouts.ForTaking(geometry, 480, 800, env, null);
        Assert.Equal(PosTicketPlacement.Below, phone.Placement);
        Assert.False(phone.TicketInline);

        var wanted = PosWebLayouts.ForTaking(geometry with { Placement = PosTicketPlacement.AtSide, TicketWidth = 460 }, 780, 500, env, null);
        Assert.True(wanted.Fallback);
        Assert.NotEqual(PosTicketPlacement.AtSide, wanted.Placement);
    }

    [Fact]
    public void HeaderFlowWrapsWhatDoesNotFitAndTheGrowingItemTakesTheRestOfItsLine()
    {
        var places = PosWebLayouts.HeaderFlow(
            [new PosFlowItem(100, 0, false), new PosFlowItem(60, 120, true), new PosFlowItem(150, 0, false)], 300, 8);

        Assert.Equal(new PosFlowPlace(0, 100, 0), places[0]);
        Assert.Equal(new PosFlowPlace(108, 192, 0), places[1]);
        Assert.Equal(new PosFlowPlace(0, 150, 1), places[2]);
    }

    [Fact]
    public void AnotherWaitersTicketIsGatedForAWaiterAndOpenAfterThePin()
    {
        var waiter = PosForeignTable.ApproachWaiter("w-2", "waiter");
        Assert.Equal(PosForeignVerdict.None, PosForeignTable.Verdict(false, "w-1", waiter));
        Assert.Equal(PosForeignVerdict.None, PosForeignTable.Verdict(true, "w-2", waiter));
        Assert.Equal(PosForeignVerdict.Lead, PosForeignTable.Verdict(true, "w-1", PosForeignTable.ApproachWaiter("m-1", "manager")));
        var gate = PosForeignTable.Verdict(true, "w-1", waiter);
        Assert.Equal(PosForeignVerdict.Gate, gate);

        Assert.Equal(PosForeignAccess.Ask, PosForeignTable.Access(gate, granted: false, refused: false, canApprove: false));
        Assert.Equal(PosForeignAccess.Locked, PosForeignTable.Access(gate, granted: false, refused: true, canApprove: false));
        Assert.Equal(PosForeignAccess.Verified, PosForeignTable.Access(gate, granted: false, refused: false, canApprove: true));
        Assert.Equal(PosForeignAccess.Open, PosForeignTable.Access(gate, granted: true, refused: true, canApprove: false));
    }
}
