using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Comp;
using Garvora.Pos.OrderLifecycle;
using Xunit;

namespace Garvora.Tests.Taking;

/// <summary>Screen command rules: choice styles, comps, lifecycle commands.</summary>
public sealed class CommandRulesTests
{
    private static readonly IReadOnlyDictionary<string, IReadOnlyCollection<string>> Claims =
        new Dictionary<string, IReadOnlyCollection<string>> { ["orderType"] = ["segments", "split", "sheet", "pinned"], ["table"] = ["segments", "sheet"] };

    private static PosWorkspace Workspace(string id, string style) => new("w", "W", new JsonObject
    {
        ["base"] = new JsonObject { ["design"] = new JsonObject { ["looks"] = new JsonObject { [id] = new JsonObject { ["style"] = style } } } },
    }, null, null);

    [Fact]
    public void ChoiceStyleFallsBackWhenTheTillCantShowItOrItDoesNotFit()
    {
        Assert.Equal("", PosChoiceHost.View(null, null, "orderType", "row", null, Claims, null).Style);
        Assert.Equal("", PosChoiceHost.View(Workspace("table", "split"), null, "table", "row", null, Claims, null).Style);
        Assert.Equal("sheet", PosChoiceHost.View(Workspace("orderType", "split"), null, "orderType", "row", false, Claims, null).Style);
        Assert.Equal("split", PosChoiceHost.View(Workspace("orderType", "pinned"), null, "orderType", "row", true, Claims, false).Style);
    }

    [Fact]
    public void CompIsAFullDiscountThatNeedsApprovalBelowAHundredPercent()
    {
        var line = new TicketLine { LineId = "l1", Name = "Tea", Quantity = 2, ItemPrice = 150 };
        var rule = PosLineComp.Rule(" Комплимент ", new Dictionary<string, string> { ["reasonComplimentary"] = "Комплимент" });
        Assert.Equal(("compItem", "Комплимент", "reasonComplimentary"), ((string?)rule["type"], (string?)rule["reason"], (string?)rule["reasonCode"]));
        Assert.Equal(0, (line with { LineDiscount = rule }).LineTotal);
        Assert.Equal(300, PosLineComp.Damage(line));
        // A line with its own discount gives away what is left of it.
        Assert.Equal(240, PosLineComp.Damage(line with { LineDiscount = new JsonObject { ["type"] = "pct", ["value"] = 20d } }));
        Assert.True(PosLineComp.NeedsApproval(new RolePermissions { MaxDiscountPercent = 10 }));
        Assert.False(PosLineComp.NeedsApproval(new RolePermissions { MaxDiscountPercent = 100 }));
        Assert.False(PosLineComp.Eligible(line with { IsCompanion = true }));
    }

    [Fact]
    public void CompCommandsSayWhyTheyAreOff()
    {
        var sent = new TicketLine { LineId = "s1", Name = "Soup", Quantity = 1, ItemPrice = 200, WorkflowStatus = "new" };
        var ui = new TakingUi { TargetOrder = new OrderSummary { OrderId = "o1", Status = "open" }, SentLines = [sent] };
        var offline = PosCompCommands.WithFacts(new PosCommandContext { Online = false }, ui, sent);
        Assert.Equal(PosCompCommands.Why.NeedsNetwork, PosCompCommands.WhyOff("compItem", offline));
        Assert.Equal(PosCompCommands.Why.NoLine, PosCompCommands.WhyOff("compItem", PosCompCommands.WithFacts(new PosCommandContext(), ui, null)));
        var paid = PosCompCommands.WithFacts(new PosCommandContext { Online = true }, ui with { TargetOrder = ui.TargetOrder with { Status = "paid" } }, sent);
        Assert.Equal(PosCompCommands.Why.Paid, PosCompCommands.WhyOff("compItem", paid));
        // A new line is comped on the ticket itself: no network needed.
        var fresh = new TicketLine { LineId = "n1", Name = "Tea", Quantity = 1, ItemPrice = 100 };
        Assert.Null(PosCompCommands.WhyOff("compItem", PosCompCommands.WithFacts(new PosCommandContext(), new TakingUi { Lines = [fresh] }, fresh)));
    }

    [Fact]
    public void ReopenIsForManagersAndNeedsSomethingClosed()
    {
        var ui = new TakingUi();
        var cashier = PosLifecycleCommands.WithFacts(new PosCommandContext { Online = true }, ui, 3, false);
        Assert.Equal(PosLifecycleCommands.Why.NotManager, PosLifecycleCommands.WhyOff("reopen", cashier));
        var none = PosLifecycleCommands.WithFacts(new PosCommandContext { Online = true }, ui, 0, true);
        Assert.Equal(PosLifecycleCommands.Why.NothingToReopen, PosLifecycleCommands.WhyOff("reopen", none));
        Assert.Null(PosLifecycleCommands.WhyOff("reopen", PosLifecycleCommands.WithFacts(new PosCommandContext { Online = true }, ui, 2, true)));
        Assert.True(PosLifecycleCommands.IsManagerRole("Manager"));
    }
}
