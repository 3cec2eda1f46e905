using Garvora.Auth;
using Garvora.Orders.Taking;
using Garvora.Platform.Linux.Secrets;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Data;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.OrderKitchen;
using Garvora.Pos.OrderLifecycle;
using Garvora.Pos.Scale;
using Garvora.Pos.Taking;
using Xunit;

namespace Garvora.Tests.Taking;

/// <summary>Order taking against the cloud stand-in (its seed menu and location) on a free loopback port.</summary>
public sealed class OrderTakingTests : IAsyncLifetime
{
    private SignedIn _till = null!;
    private AuthServices _auth = null!;

    public async Task InitializeAsync() => _till = await SignedIn.StartAsync("taking");

    public async Task DisposeAsync() => await _till.DisposeAsync();

    /// <summary>A till signed in as the cashier: its controller over the menu and orders of the stand-in.</summary>
    private async Task<(PosOrderController Ctl, OrdersApi Orders)> TillAsync(string name)
    {
        var auth = await _till.SignInAsync("cashier@example.test", name);
        _auth = auth;
        var orders = new OrdersApi(auth.Sessions, auth.Http);
        await orders.RefreshAsync(default);
        var staffApi = _till.Staff(auth);
        var ctl = new PosOrderController(new PosControllerServices
        {
            Orders = orders,
            Menu = new MenuRepositorySource(new MenuRepository(auth.Storage, auth.Sessions, auth.Cache)),
            Post = MoneyApi.Of(staffApi),
            StationId = name,
        }, new PosControllerOptions());
        ctl.StartNewOrder(null, "loc-1");
        await ctl.MenuLoad;
        return (ctl, orders);
    }

    /// <summary>Latte L (+60) with oat milk (+60) and vanilla (+30), two of them, as the options sheet hands them over.</summary>
    private static void AddLatte(PosOrderController ctl)
    {
        var latte = ctl.MenuItem("it-latte")!;
        ctl.OpenItemOptions(latte);
        Assert.Same(latte, ctl.Taking.Value.Editing);
        ctl.AddLine(latte, new Dictionary<string, string> { ["vg-size"] = "v-latte-l" }, [], 2, false, null, false, null,
            new Dictionary<string, IReadOnlyList<string>> { ["mg-milk"] = ["m-oat"], ["mg-syrup"] = ["m-vanilla"] },
            new Dictionary<string, string>(), null);
    }

    [Fact]
    public async Task ItemWithVariantAndTwoModifiersAddsLineAtItsPrice()
    {
        var (ctl, _) = await TillAsync("till-1");
        // Browse: the coffee category holds two items; a search finds the latte by a part of its name.
        var coffee = TakingScreen.Compute(ctl.Taking.Value, PosCategoryNavMode.Strip, "cat-coffee", false, "", null);
        Assert.Equal(["it-espresso", "it-latte"], coffee.Shown.Single().Items.Select(i => i.Id));
        var search = TakingScreen.Compute(ctl.Taking.Value, PosCategoryNavMode.Strip, "", false, "лат",
            TakingScreen.SearchIndex(ctl.Taking.Value, true));
        Assert.Equal("it-latte", search.Shown.SelectMany(c => c.Items).Single().Id);
        AddLatte(ctl);
        var line = Assert.Single(ctl.Taking.Value.Lines);
        Assert.Equal(370, line.ItemPrice);
        Assert.Equal(740, line.LineTotal);
        Assert.Equal("Латте · L 400 мл", line.Name);
        Assert.Equal("Овсяное, Ваниль", line.OptionsText());
        Assert.Null(ctl.Taking.Value.Editing);

        // A plain item goes straight in; the same tap again adds to its line.
        ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);
        ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);
        Assert.Equal(2, ctl.Taking.Value.Lines[1].Quantity);
        Assert.Equal(1040, ctl.Taking.Value.Subtotal);

        // Candy by weight: the tap asks the weigh screen, 0.25 kg at 900/kg adds 225.
        using var screen = ctl.AttachWeighScreen();
        PosWeighRequest? asked = null;
        ctl.WeighRequested += r => asked = r;
        ctl.OpenItemOptions(ctl.MenuItem("it-candy")!);
        ctl.ConfirmWeigh(asked!, 0.25);
        Assert.Equal(225, ctl.Taking.Value.Lines[2].LineTotal);
        Assert.Equal(1265, ctl.Taking.Value.Subtotal);

        // Scans: the espresso's barcode adds to its line; an unknown code comes back to be bound.
        var host = new TakingHost(ctl, () => false, () => [], loc => loc, null);
        Assert.True((await host.HandleScanAsync("4600000000011", default)).Added);
        Assert.Equal(3, ctl.Taking.Value.Lines[1].Quantity);
        Assert.Equal("123", (await host.HandleScanAsync("123", default)).NotFoundCode);
    }

    [Fact]
    public async Task ComboIsPricedByItsChoicesAndTicketLinesAreOfferedAsCombo()
    {
        var (ctl, _) = await TillAsync("till-1");
        var lunch = ctl.MenuItem("it-lunch")!;
        ctl.AddComboLine(lunch, new Dictionary<string, string> { ["main"] = "it-soup", ["drink"] = "it-latte" });
        Assert.Equal([490d, 0, 0], ctl.Taking.Value.Lines.Select(l => l.LineTotal));
        ctl.RemoveLine(ctl.Taking.Value.Lines[0].LineId);
        Assert.Empty(ctl.Taking.Value.Lines);

        // Soup 320 + espresso 150 cost 470 apart, 450 as the lunch: the ticket offers the combo.
        ctl.OpenItemOptions(ctl.MenuItem("it-soup")!);
        ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);
        var offer = PosComboSuggest.ForTicket(ctl.Taking.Value)!;
        Assert.Equal(20, offer.Savings);
        ctl.ApplyComboSuggestion(offer.Signature);
        Assert.Equal(450, ctl.Taking.Value.Subtotal);
        Assert.Null(PosComboSuggest.ForTicket(ctl.Taking.Value));
    }

    [Fact]
    public async Task CheckDiscountOverCashierLimitNeedsApproval()
    {
        var (ctl, _) = await TillAsync("till-1");
        AddLatte(ctl);
        var config = PosPermissions.Parse(null);
        var cashier = PosPermissions.Of("cashier", config);
        var manager = PosPermissions.Of("manager", config);
        var baseSum = ctl.Taking.Value.CheckDiscountBase;

        var fifteen = PosCheckDiscount.Draft(PosCheckDiscount.Percent, "15", "", null)!;
        Assert.True(PosCheckDiscount.NeedsApproval(cashier, fifteen, baseSum));
        Assert.False(PosCheckDiscount.NeedsApproval(manager, fifteen, baseSum));
        Assert.False(PosCheckDiscount.NeedsApproval(cashier, PosCheckDiscount.Draft(PosCheckDiscount.Percent, "10", "", null)!, baseSum));
        // A fixed amount is judged as its share of the check: 100 of 740 is 13.5 %.
        Assert.True(PosCheckDiscount.NeedsApproval(cashier, PosCheckDiscount.Draft(PosCheckDiscount.Amount, "100", "", null)!, baseSum));
        Assert.Equal(PosCheckDiscount.OverLimit, PosCheckDiscount.ParseFor(cashier, "15", PosCheckDiscount.Percent));

        // Once approved, it applies and comes off the total.
        var approved = fifteen with { ApprovalBySub = "st-1", ApprovedByName = "Анна Смирнова" };
        Assert.False(PosCheckDiscount.NeedsApproval(cashier, approved, baseSum));
        Assert.Null(await ctl.ApplyCheckDiscountAsync(approved));
        Assert.Equal(111, ctl.Taking.Value.ManualDiscountAmount);
        Assert.Equal(629, ctl.Taking.Value.Total);
        Assert.NotNull(await ctl.ApplyCheckDiscountAsync(PosCheckDiscount.Draft(PosCheckDiscount.Amount, "1000", "", null)));
    }

    [Fact]
    public async Task SubmittedTicketIsStoredAndComesBackAsOpenOrderWithItsNumber()
    {
        var (ctl, _) = await TillAsync("till-1");
        AddLatte(ctl);
        ctl.SetGuests(2);
        var first = await ctl.SubmitTicketAsync(default);
        Assert.NotNull(first.OrderId);
        Assert.Empty(ctl.Taking.Value.Lines);

        ctl.OpenItemOptions(ctl.MenuItem("it-croissant")!);
        var second = await ctl.SubmitTicketAsync(default);

        // Another till reads the stored orders back from the stand-in.
        var (other, _) = await TillAsync("till-2");
        var bills = other.OpenBills("loc-1");
        Assert.Equal([first.OrderId, second.OrderId], bills.Select(b => b.OrderId));
        Assert.Equal([1, 2], bills.Select(b => b.OrderNumber));
        Assert.Equal(740, bills[0].TotalAmount);
        Assert.Equal(2, bills[0].Guests);
        Assert.Equal(["it-latte"], bills[0].ItemIds);
        Assert.Equal(SubmitResult.None, await other.SubmitTicketAsync(default));

        // The other till adds a croissant to order 1: the stand-in keeps it as order 1 with both lines.
        new TakingHost(other, () => false, () => [], loc => loc, null).OpenOrder(bills[0]);
        await WaitAsync(() => other.Taking.Value.SentLines.Count == 1);
        other.OpenItemOptions(other.MenuItem("it-croissant")!);
        Assert.Equal(first.OrderId, (await other.SubmitTicketAsync(default)).OrderId);
        var (third, _) = await TillAsync("till-3");
        Assert.Equal(920, third.OpenBills("loc-1")[0].TotalAmount);
    }

    private static async Task WaitAsync(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(20);
        Assert.True(done());
    }

    [Fact]
    public async Task SavedBillFiresItsNextCourseAndMessagesReachTheKitchen()
    {
        var (ctl, _) = await TillAsync("till-1");
        var host = new TakingHost(ctl, () => false, () => [], loc => loc, null);
        ctl.OpenItemOptions(ctl.MenuItem("it-soup")!);
        ctl.OpenItemOptions(ctl.MenuItem("it-croissant")!);
        ctl.CycleLineCourse(ctl.Taking.Value.Lines[1].LineId);
        var save = await host.SaveBillAsync(default);
        Assert.Equal(BillSaveKind.Saved, save.Kind);
        Assert.Empty(ctl.Taking.Value.Lines);

        var next = PosFireCourse.Next(PosFireCourse.OrderLines(ctl.Taking.Value))!;
        Assert.Equal(2, next.Course);
        Assert.True((await ctl.FireCourseAsync(next, default))!.Success);
        Assert.Null(PosFireCourse.Next(PosFireCourse.OrderLines(ctl.Taking.Value)));
        Assert.NotNull(await ctl.SendKitchenMsgAsync("Без лука", default));

        var stored = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(_till.Dir, "cloud", "buckets", "garvora-orders",
            "orders", "loc-1", save.Bill!.OrderId + ".json")))!;
        Assert.Equal([false, false], stored["lines"]!.AsArray().Select(l => (bool)l!["held"]!));
        Assert.Equal("Без лука", (string?)(await ctl.KitchenMsgsAsync(default)).Single().Text);
    }

    [Fact]
    public async Task CashierVoidOfSentLineNeedsReasonAndManagerPinAndIsNotCountedAgainWhenMoreIsSaved()
    {
        var (ctl, _) = await TillAsync("till-1");
        var host = new TakingHost(ctl, () => false, () => [], loc => loc, null);
        string? asked = null;
        var gate = new TakingVoidGate(detail => { asked = detail; return Task.FromResult<ReceiptApproval?>(null); });
        ctl.VoidGate = gate.GateAsync;
        ctl.VoidPermissions = () => TakingApprovals.ToTaking(PosPermissions.Of("cashier", PosPermissions.Parse(null)));
        gate.Ask.Changed += ask => { if (ask is not null) gate.Answer(TakingVoidGate.Compose(ask.Policy, "Гость отказался", VoidDisposition.Waste)); };
        ctl.OpenItemOptions(ctl.MenuItem("it-soup")!);
        var bill = (await host.SaveBillAsync(default)).Bill!;
        var line = ctl.Taking.Value.SentLines.Single().LineId;

        // The manager's PIN is refused: nothing is cancelled.
        Assert.Equal(LifecycleOutcome.Rejected, (await ctl.TransitionLineAsync(line, "cancelled")).Outcome);
        Assert.Contains("Суп дня", asked);

        gate = new TakingVoidGate(_ => Task.FromResult<ReceiptApproval?>(new ReceiptApproval { BySub = "st-1", ByName = "Анна Смирнова" }));
        ctl.VoidGate = gate.GateAsync;
        gate.Ask.Changed += ask => { if (ask is not null) gate.Answer(TakingVoidGate.Compose(ask.Policy, "Гость отказался", VoidDisposition.Waste)); };
        Assert.Equal(LifecycleOutcome.Synced, (await ctl.TransitionLineAsync(line, "cancelled")).Outcome);
        Assert.Equal(0, ctl.Taking.Value.Subtotal);

        var (other, otherOrders) = await TillAsync("till-2");
        Assert.Equal(0, other.OpenBills("loc-1").Single(b => b.OrderId == bill.OrderId).TotalAmount);

        // A croissant is added and saved: the voided soup is not counted again.
        ctl.OpenItemOptions(ctl.MenuItem("it-croissant")!);
        await host.SaveBillAsync(default);
        await otherOrders.RefreshAsync(default);
        Assert.Equal(180, other.OpenBills("loc-1").Single(b => b.OrderId == bill.OrderId).TotalAmount);
    }

    /// <summary>A delivery bill reopened from the open bills keeps its delivery and fee; a sent line voided there leaves
    /// the fee in the cloud's total.</summary>
    [Fact]
    public async Task AReopenedDeliveryBillKeepsItsFeeAndAVoidedLineLeavesItInTheCloudsTotal()
    {
        var (ctl, orders) = await TillAsync("till-1");
        Assert.True(ctl.StartDeliveryTicket(null, null));
        ctl.SetDeliveryDetails("Ирина", "+79005550613", "Садовая ул., 20", "", "card-on-delivery", "150", true);
        ctl.OpenItemOptions(ctl.MenuItem("it-soup")!);
        ctl.OpenItemOptions(ctl.MenuItem("it-croissant")!);
        var saved = (await ctl.SaveAsync(default, sendKitchen: true, keepOpen: false))!;
        await orders.RefreshAsync(default);
        var listed = ctl.OpenBills("loc-1").Single(b => b.OrderId == saved.OrderId);

        ctl.StartAddItems(listed);
        for (var i = 0; i < 100 && ctl.Taking.Value.SentLines.Count < 2; i++) await Task.Delay(50);
        Assert.Equal(("Садовая ул., 20", 150d), (ctl.Taking.Value.Delivery?.Address, ctl.Taking.Value.DeliveryFeeAmount));
        Assert.Equal(listed.TotalAmount, ctl.Taking.Value.Total);

        var gate = new TakingVoidGate(_ => Task.FromResult<ReceiptApproval?>(new ReceiptApproval { BySub = "st-1", ByName = "Анна Смирнова" }));
        ctl.VoidGate = gate.GateAsync;
        gate.Ask.Changed += ask => { if (ask is not null) gate.Answer(TakingVoidGate.Compose(ask.Policy, "Гость отказался", VoidDisposition.Waste)); };
        var croissant = ctl.Taking.Value.SentLines.Single(l => l.ItemId == "it-croissant");
        Assert.Equal(LifecycleOutcome.Synced, (await ctl.TransitionLineAsync(croissant.LineId, "cancelled")).Outcome);
        await orders.RefreshAsync(default);
        Assert.Equal(listed.TotalAmount - croissant.LineTotal, ctl.OpenBills("loc-1").Single(b => b.OrderId == saved.OrderId).TotalAmount);
        Assert.Equal(listed.TotalAmount - croissant.LineTotal, ctl.Taking.Value.Total);
    }

    /// <summary>Стол 3 with a 10 % service charge: the bill saved and kept open is in the cloud with its charge; a check
    /// discount and a coupon put on it afterwards make it savable again, reach the cloud's order and come back when the
    /// bill is reopened from the list; the discount taken off leaves the order.</summary>
    [Fact]
    public async Task ACheckDiscountAndCouponOnABillKeptOpenReachTheCloudWithTheTablesServiceCharge()
    {
        var (ctl, orders) = await TillAsync("till-1");
        var table = new Garvora.Orders.Hall.TableCode("t-3", "Стол 3", "loc-1", true, "percentage", 10);
        ctl.SetTableCodes([table]);
        ctl.SelectTable(table);
        ctl.OpenItemOptions(ctl.MenuItem("it-soup")!);
        ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);
        var saved = (await ctl.SaveAsync(default, sendKitchen: true, keepOpen: true))!;
        Assert.Equal(ctl.Taking.Value.Total, saved.TotalAmount);
        Assert.False(TakingScreen.CanSubmit(ctl.Taking.Value));

        Assert.Null(await ctl.ApplyCheckDiscountAsync(new PosCheckDiscountRule { Type = PosCheckDiscount.Percent, Value = 8 }));
        Assert.IsType<PosCouponResult.Applied>(await ctl.ApplyCouponCodeAsync("WELCOME10"));
        Assert.True(TakingScreen.CanSubmit(ctl.Taking.Value));
        await ctl.SaveAsync(default, sendKitchen: true, keepOpen: true);
        await orders.RefreshAsync(default);
        var listed = ctl.OpenBills("loc-1").Single(b => b.OrderId == saved.OrderId);
        Assert.Equal(ctl.Taking.Value.Total, listed.TotalAmount);
        Assert.False(TakingScreen.CanSubmit(ctl.Taking.Value));

        ctl.StartNewOrder(null, "loc-1");
        ctl.StartAddItems(listed);
        for (var i = 0; i < 100 && ctl.Taking.Value.SentLines.Count < 2; i++) await Task.Delay(50);
        Assert.Equal((8d, "WELCOME10"), (ctl.Taking.Value.ManualDiscount?.Value, ctl.Taking.Value.Coupon?.Code));
        Assert.Equal(listed.TotalAmount, ctl.Taking.Value.Total);

        // Taken off again, the discount leaves the cloud's order too.
        await ctl.ApplyCheckDiscountAsync(null);
        await ctl.SaveAsync(default, sendKitchen: true, keepOpen: true);
        Assert.False(TakingScreen.CanSubmit(ctl.Taking.Value));
        await orders.RefreshAsync(default);
        Assert.Equal(ctl.Taking.Value.Total, ctl.OpenBills("loc-1").Single(b => b.OrderId == saved.OrderId).TotalAmount);
    }

    [Fact]
    public async Task UnknownCodeBoundToAnItemIsFoundOnTheNextScan()
    {
        var (ctl, _) = await TillAsync("till-1");
        var host = new TakingHost(ctl, () => false, () => [], loc => loc, null);
        Assert.Equal("4607", (await host.HandleScanAsync("4607", default)).NotFoundCode);

        var bind = new PosBarcodeBindModel(() => "loc-1", () => ctl.Taking.Value.Categories, _ => Task.FromResult(true),
            _auth.Storage, _auth.Sessions, "ru", ctl.RetryMenu);
        Assert.True(bind.TryOpen("4607", _ => { }, _ => { }));
        bind.Search("круа");
        bind.Pick(Assert.Single(bind.State.Value.Candidates!));
        await bind.BindAsync();
        Assert.Equal(BarcodeBindStep.Done, bind.State.Value.Step);
        await ctl.MenuLoad;

        Assert.True((await host.HandleScanAsync("4607", default)).Added);
        Assert.Equal("it-croissant", Assert.Single(ctl.Taking.Value.Lines).ItemId);
    }
    [Fact]
    public async Task AgeRestrictedItemIsHeldUntilTheAgeIsConfirmed()
    {
        var (ctl, _) = await TillAsync("till-1");
        ctl.AgeCheckSettingsOf = _ => new AgeCheckSettings(true, 18, [], ["it-espresso"]);
        ctl.AgeCheck.AttachHost();
        string? notice = null;
        ctl.AgeCheck.Noticed += n => notice = n;
        void AddEspresso() => ctl.AddLine(ctl.MenuItem("it-espresso")!, new Dictionary<string, string>(), [], 1, false, null, false, null);

        AddEspresso();
        var first = ctl.AgeCheck.Prompt.Value!;
        Assert.Equal(18, first.MinAge);
        ctl.RefuseAgeSale();
        Assert.Empty(ctl.Taking.Value.Lines);
        Assert.NotNull(notice);

        AddEspresso();
        ctl.AgeCheckLater();
        // Not saved while unconfirmed: the question comes back; a 17-year-old does not pass.
        Assert.Equal(SubmitResult.None, await ctl.SubmitTicketAsync(default));
        Assert.NotEqual(first.Token, ctl.AgeCheck.Prompt.Value!.Token);
        var today = new DateOnly(2026, 12, 15);
        Assert.Equal(17, AgeCheckRules.FullYears(AgeCheckRules.ParseBirthDate("16.12.2008", today)!.Value, today));
        ctl.ConfirmAge("birth_date", 17);
        Assert.NotNull(ctl.AgeCheck.Prompt.Value);
        ctl.ConfirmAge("id_checked", null);
        Assert.Null(ctl.AgeCheck.Prompt.Value);
        var saved = (await ctl.SubmitTicketAsync(default)).OrderId!;
        // The stand-in keeps how the age was confirmed with the order.
        var stored = Directory.GetFiles(_till.Dir, saved + ".json", SearchOption.AllDirectories).Single();
        Assert.Contains("id_checked", File.ReadAllText(stored));
    }
    [Fact]
    public async Task SerialNumberTakesOneOfTheLineAndGoesWithTheOrder()
    {
        var (ctl, orders) = await TillAsync("till-1");
        ctl.AttachSerialHost();
        ctl.AddLine(ctl.MenuItem("it-grinder")!, new Dictionary<string, string>(), [], 2, false, null, false, null);
        var lineId = ctl.SerialAsk.Value!;
        var done = await ctl.ApplyLineSerialAsync(lineId, " GR-001 ", default);
        Assert.True(done.Ok);
        Assert.Equal([(1d, "GR-001"), (1d, null)], ctl.Taking.Value.Lines.Select(l => (l.Quantity, l.SerialNumber)));
        // One number, one grinder.
        Assert.Equal(LineEditOutcome.SerialConflict, (await ctl.ApplyLineSerialAsync(done.RestLineId!, "gr-001", default)).Outcome);
        Assert.Equal(done.RestLineId, ctl.SerialTargetLine(null));
        // Another tap joins the line without a number, not the numbered one.
        ctl.AddLine(ctl.MenuItem("it-grinder")!, new Dictionary<string, string>(), [], 1, false, null, false, null);
        Assert.Equal([(1d, "GR-001"), (2d, null)], ctl.Taking.Value.Lines.Select(l => (l.Quantity, l.SerialNumber)));
        Assert.False(PosSerial.Check("490154203237519", "imei").Ok);
        Assert.Equal("490154203237518", PosSerial.Check("49-015420-323751-8", "imei").Value);

        Assert.Null(await ctl.AttachCustomerAsync(new PosTicketCustomer("+7 900 123-45-67", "Дина"), "st-2"));
        var saved = (await ctl.SubmitTicketAsync(default)).OrderId!;
        Assert.Contains("GR-001", File.ReadAllText(Directory.GetFiles(_till.Dir, saved + ".json", SearchOption.AllDirectories).Single()));
        // The customer goes with the order, and the open-order list names it.
        await orders.RefreshAsync(default);
        Assert.Equal("Дина", orders.Orders.Single(o => o.OrderId == saved).CustomerName);
    }
    [Fact]
    public async Task ReservationPreorderGoesToTheKitchenWhenTheGuestsArrive()
    {
        var (ctl, _) = await TillAsync("till-1");
        var host = new TakingHost(ctl, () => false, () => [], loc => loc, null);
        ctl.OpenItemOptions(ctl.MenuItem("it-soup")!);
        ctl.CycleLineCourse(ctl.Taking.Value.Lines[0].LineId);
        var save = await host.SaveBillAsync(default);
        var file = Path.Combine(_till.Dir, "cloud", "buckets", "garvora-orders", "orders", "loc-1", save.Bill!.OrderId + ".json");
        bool[] Held() => System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(file))!["lines"]!.AsArray().Select(l => (bool)l!["held"]!).ToArray();
        Assert.Equal([true], Held());
        ctl.ReleasePreorderOnArrival(new Garvora.Orders.Hall.Reservation { Id = "r-1", PreorderOrderId = save.Bill.OrderId }, "loc-1");
        Assert.True(await ctl.PreorderRelease!);
        Assert.Equal([false], Held());
    }
    [Fact]
    public async Task DiscardedTicketGivesItsCouponBack()
    {
        var (ctl, _) = await TillAsync("till-1");
        ctl.OpenItemOptions(ctl.MenuItem("it-soup")!);
        Assert.IsType<PosCouponResult.Applied>(await ctl.ApplyCouponCodeAsync("WELCOME10"));
        ctl.DiscardTicket();
        Assert.True(await ctl.CouponRelease!);
        // The single-use code is free for the next ticket.
        ctl.OpenItemOptions(ctl.MenuItem("it-soup")!);
        Assert.IsType<PosCouponResult.Applied>(await ctl.ApplyCouponCodeAsync("WELCOME10"));
    }
}
