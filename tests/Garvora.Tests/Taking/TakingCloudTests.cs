/*
 * Integration tests of PosOrderController against a cloud on a loopback port. They cover coupons,
 * the order-ready board and call frames, manager calls, customers, birthday gifts, staff meals, a
 * race between a list refresh and a new ticket, and free-price lines. xUnit makes a new instance
 * per test, so each test gets its own SignedIn from InitializeAsync, shared by every till it signs
 * in through TillAsync and by the other partial files. TillAsync wires a controller to the
 * signed-in session's orders, menu and staff APIs, starts an order for loc-1, waits for the menu
 * and adds two espressos, so every ticket begins with a line.
 */
using Garvora.Auth;
using Garvora.Core.Staff;
using Garvora.Platform.Linux.Secrets;
using Garvora.Pos.Controller;
using Garvora.Pos.Data;
using Garvora.Pos.Host;
using Garvora.Pos.ManagerAssist;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Comp;
using Garvora.Pos.Money.FreePrice;
using Garvora.Pos.Service.OrderReady;
using Garvora.Pos.Taking;
using Xunit;

namespace Garvora.Tests.Taking;

/// <summary>Coupons and the order-ready call against the cloud stand-in (its seed menu and coupons) on a free loopback port.</summary>
public sealed partial class TakingCloudTests : IAsyncLifetime
{
    /// <summary>
    /// Set before each test and disposed after it. The Reopen tests also stop and restart its
    /// cloud.
    /// </summary>
    private SignedIn _till = null!;

    public async Task InitializeAsync() => _till = await SignedIn.StartAsync("coupon");

    public async Task DisposeAsync() => await _till.DisposeAsync();

    private async Task<(PosOrderController Ctl, OrdersApi Orders)> TillAsync(string name) =>
        await TillAsync(name, null);

    /// <summary>
    /// The api and signedIn callbacks run before the controller exists, so a test can capture the
    /// staff API or auth services. The host callback may wrap the orders API that the controller
    /// reads.
    /// </summary>
    private async Task<(PosOrderController Ctl, OrdersApi Orders)> TillAsync(string name, Action<StaffApi>? api,
        Action<AuthServices>? signedIn = null, Func<OrdersApi, IOrdersPosHost>? host = null)
    {
        var auth = await _till.SignInAsync("cashier@example.test", name);
        var staffApi = _till.Staff(auth);
        api?.Invoke(staffApi);
        signedIn?.Invoke(auth);
        var orders = new OrdersApi(auth.Sessions, auth.Http);
        // The order list is refreshed before the controller is built, so it starts from the
        // cloud's current orders.
        await orders.RefreshAsync(default);
        var ctl = new PosOrderController(new PosControllerServices
        {
            Orders = host?.Invoke(orders) ?? orders,
            Menu = new MenuRepositorySource(new MenuRepository(auth.Storage, auth.Sessions, auth.Cache)),
            Post = MoneyApi.Of(staffApi),
            Cloud = staffApi,
            StationId = name,
        }, new PosControllerOptions());
        ctl.StartNewOrder(null, "loc-1");
        // MenuItem lookups below depend on the menu, so the menu load started by StartNewOrder is
        // awaited first.
        await ctl.MenuLoad;
        ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);
        ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);
        return (ctl, orders);
    }

    [Fact]
    public async Task CouponTakesItsDiscountOnceAndASingleUseCodeOnlyOnOneTicket()
    {
        var (ctl, _) = await TillAsync("till-1");
        var subtotal = ctl.Taking.Value.Subtotal;
        // Leading and trailing spaces and lower case are accepted. The discount is 10 % of the
        // subtotal rounded to 2 decimals.
        Assert.IsType<PosCouponResult.Applied>(await ctl.ApplyCouponCodeAsync(" welcome10 "));
        Assert.Equal(Math.Round(subtotal * 0.1, 2), ctl.Taking.Value.CouponOrderAmount);
        Assert.Equal(subtotal - ctl.Taking.Value.CouponOrderAmount, ctl.Taking.Value.Total);

        // The same code again leaves the one discount; a second till can't take the single-use code.
        Assert.Equal("already", Assert.IsType<PosCouponResult.Invalid>(await ctl.ApplyCouponCodeAsync("WELCOME10")).Reason);
        Assert.Equal(subtotal - ctl.Taking.Value.CouponOrderAmount, ctl.Taking.Value.Total);
        var (other, _) = await TillAsync("till-2");
        Assert.Equal("used", Assert.IsType<PosCouponResult.Invalid>(await other.ApplyCouponCodeAsync("WELCOME10")).Reason);
        // The second till's ticket of two espressos does not meet this code's minimum order.
        Assert.Equal("minOrder", Assert.IsType<PosCouponResult.Invalid>(await other.ApplyCouponCodeAsync("MINUS100")).Reason);

        // Removed from the first ticket, the code is free again for the second.
        Assert.Null(await ctl.RemoveCouponAsync());
        Assert.Equal(subtotal, ctl.Taking.Value.Total);
        Assert.IsType<PosCouponResult.Applied>(await other.ApplyCouponCodeAsync("WELCOME10"));
    }

    [Fact]
    public async Task OrderReadyCallPutsTheOrderOnTheQueueBoard()
    {
        var (ctl, orders) = await TillAsync("till-1");
        var id = (await ctl.SubmitTicketAsync(default)).OrderId!;
        var open = orders.Orders.Single(o => o.OrderId == id);
        // A fresh order is listed under Preparing, by its order number.
        var board = PosOrderReady.BoardFrom([open], null, 10);
        Assert.Equal([open.OrderNumber], board.Preparing);
        Assert.Empty(board.Ready);

        // Marking it ready goes to the stand-in, which stores the status; the board then shows it as ready.
        var signal = PosOrderReady.ReadySignal(open.Status, null)!;
        var ready = await orders.KitchenAsync("loc-1", id,
            new System.Text.Json.Nodes.JsonObject { ["action"] = "status", ["status"] = (string?)signal["status"] }, default);
        // Once the status is ready, ReadySignal has nothing further to send.
        Assert.Null(PosOrderReady.ReadySignal(ready.Status, null));
        board = PosOrderReady.BoardFrom([ready], null, 10);
        Assert.Equal(open.OrderNumber, Assert.Single(board.Ready).OrderNumber);
        Assert.Empty(board.Preparing);
        Assert.Equal(PosCallState.Ready, Assert.Single(PosOrderReady.Callable([ready], "loc-1", DateTimeOffset.UtcNow, false)).State);

        var number = PosOrderReady.DisplayNumber(ready.OrderNumber)!;
        // A call frame built with leading zeros parses back to the location and the plain display
        // number.
        Assert.Equal(("loc-1", number), PosOrderReady.ParseCommand(PosOrderReady.CallFrame("loc-1", "00" + number)));
        // A number containing a letter gives no frame.
        Assert.Null(PosOrderReady.CallFrame("loc-1", "12a"));
    }

    [Fact]
    public async Task ManagerCallReachesManagersOnceAMinute()
    {
        ManagerAssistClient? first = null, second = null;
        // Each client posts and reads through its till's staff API. The second argument always
        // answers true.
        ManagerAssistClient Client(StaffApi a) => new(new AssistPorts(a.GetAsync, a.PostAsync), () => true);
        await TillAsync("till-1", a => first = Client(a));
        await TillAsync("till-2", a => second = Client(a));

        var sent = await first!.CallAsync("loc-1", "Кафе", "Кассир", "Нужна помощь", default);
        Assert.Equal(AssistOutcomeKind.Sent, sent.Kind);
        Assert.True(sent.Called > 0);
        Assert.True(first.CoolingDown);
        // The first till's own cooldown stops a repeat call before anything is sent.
        Assert.Equal(AssistOutcomeKind.Cooldown, (await first.CallAsync("loc-1", null, null, "x", default)).Kind);
        // Another till of the same location is held back by the cloud.
        Assert.Equal(AssistOutcomeKind.SendCooldown, (await second!.CallAsync("loc-1", null, null, "x", default)).Kind);
    }

    [Fact]
    public async Task CustomerAttachesByPhoneAndIsRememberedForItsCashier()
    {
        var (ctl, _) = await TillAsync("till-1");
        // "12-34" is not taken as a phone: a result comes back and no customer is attached.
        Assert.NotNull(await ctl.AttachCustomerAsync(new PosTicketCustomer("12-34", "Анна"), "st-1"));
        Assert.Null(ctl.Taking.Value.Customer);
        // The phone and name are trimmed and then accepted.
        Assert.Null(await ctl.AttachCustomerAsync(new PosTicketCustomer(" +7 900 555-01-99 ", " Анна "), "st-1"));
        Assert.Equal("Анна", ctl.Taking.Value.Customer!.Name);
        Assert.Equal("•••• 0199", PosCustomer.Mask(ctl.Taking.Value.Customer.Phone));
        Assert.Null(await ctl.DetachCustomerAsync());
        Assert.Null(ctl.Taking.Value.Customer);
        // The detached customer is remembered for cashier st-1 only.
        Assert.Equal("Анна", ctl.LastCustomer("st-1")!.Name);
        Assert.Null(ctl.LastCustomer("st-2"));
    }

    [Fact]
    public async Task BirthdayGiftIsGivenOnceAYearAndCanBeTakenBack()
    {
        StaffApi? api1 = null, api2 = null;
        AuthServices? auth = null;
        var (ctl, _) = await TillAsync("till-1", a => api1 = a, a => auth = a);
        await TillAsync("till-2", a => api2 = a);
        // today[4..] keeps "-MM-dd", so the guest's birthday falls on today's month and day in
        // 1990.
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        await auth!.Storage.PutBytesAsync("garvora-data", "users/own-1/guests.json", System.Text.Encoding.UTF8.GetBytes(
            "{\"guests\": [{\"phone\": \"+79005550199\", \"name\": \"Анна\", \"birthday\": \"" + "1990" + today[4..] + "\"}]}"));

        // The first look asks the cloud; the chip shows "loading" until the answer is in.
        static async Task<BirthdayChipView> ViewAsync(PosBirthdayGiftModel m)
        {
            var v = m.View("loc-1", "+7 900 555-01-99", true);
            for (var i = 0; v.Kind == BirthdayChipKind.Loading && i < 100; i++)
            {
                await Task.Delay(20);
                v = m.View("loc-1", "+7 900 555-01-99", true);
            }
            return v;
        }
        var first = new PosBirthdayGiftModel(api1!.PostAsync, () => { }, null);
        var view = await ViewAsync(first);
        Assert.Equal(BirthdayChipKind.Available, view.Kind);
        Assert.Equal(0, view.Delta);

        // The reward resolves to 10 % for a ticket of one line of two espressos.
        var discount = PosBirthdayGift.Resolve(view.Reward, [new BirthdayGiftLine("l1", "it-espresso", 2, 300, false, false)]);
        Assert.Equal(10, discount.Pct);
        Assert.Equal(BirthdayGiftOutcome.Ok, await first.ClaimAsync("loc-1", "+79005550199", view.Reward, null, "Кассир",
            async (redeemRef, period, reward) =>
            {
                var rule = PosBirthdayGift.OrderRule(discount.Pct, "ДР");
                // The gift counts as applied only if the check discount was set without an error.
                return await ctl.ApplyCheckDiscountAsync(rule) is null ? new BirthdayGiftApplied(redeemRef, period, "+79005550199", reward, rule, null) : null;
            }));
        Assert.Equal(BirthdayChipKind.Applied, first.View("loc-1", "+79005550199", true).Kind);
        Assert.True(ctl.Taking.Value.CheckDiscountAmount > 0);

        // Another till sees it used and can't claim it again this year.
        var second = new PosBirthdayGiftModel(api2!.PostAsync, () => { }, null);
        Assert.Equal(BirthdayChipKind.Used, (await ViewAsync(second)).Kind);
        // The callback would apply nothing, and the claim is refused before it matters.
        Assert.Equal(BirthdayGiftOutcome.AlreadyGiven, await second.ClaimAsync("loc-1", "+79005550199", view.Reward, null, null,
            (_, _, _) => Task.FromResult<BirthdayGiftApplied?>(null)));

        var applied = first.Applied!;
        // The release callback clears the check discount by passing null.
        Assert.Equal(BirthdayGiftOutcome.Ok, await first.ReleaseAsync("loc-1", applied.Phone, applied.Period, applied.RedeemRef, false,
            async () => await ctl.ApplyCheckDiscountAsync(null)));
        Assert.Equal(0, ctl.Taking.Value.CheckDiscountAmount);
        // Refresh drops the second model's earlier answer, so the next View asks the cloud again.
        second.Refresh();
        Assert.Equal(BirthdayChipKind.Available, (await ViewAsync(second)).Kind);
    }

    [Fact]
    public async Task StaffMealOverTheAllowanceByAManagerClosesTheOrderWithoutPaymentOrPinAndGivesBackItsCoupon()
    {
        var (ctl, orders) = await TillAsync("till-1");
        Assert.IsType<PosCouponResult.Applied>(await ctl.ApplyCouponCodeAsync("WELCOME10"));
        var over = new StaffMealDraft("staff", "st-1", "Анна", "двойная смена", true);
        // The meal sheet asks no approval of a manager (PosStaffMeal.NeedsApproval), so none goes along.
        Assert.False(PosStaffMeal.NeedsApproval(over, manager: true, null));
        // The ticket's coupon goes along, and the order still closes.
        Assert.True((await ctl.CloseAsStaffMealAsync(over, "Питание персонала", null)).Ok);
        var meal = Assert.Single(ctl.StaffMealsToday());
        Assert.Equal("st-1", meal.StaffSub);
        Assert.True(meal.Amount > 0);
        await orders.RefreshAsync(default);
        var saved = orders.Orders.Single(o => o.OrderId == meal.OrderId);
        // The staff meal is stored as completed with a total of 0, though the meal's own amount is
        // above 0.
        Assert.Equal(("completed", 0d), (saved.Status, saved.TotalAmount));
        // The meal needs no coupon: the single-use code is free for another ticket.
        var (other, _) = await TillAsync("till-2");
        Assert.IsType<PosCouponResult.Applied>(await other.ApplyCouponCodeAsync("WELCOME10"));
    }

    [Fact]
    public async Task ANewTicketStartedWhileTheListIsRefreshedOffTheScreensThreadKeepsNoOrderOfTheTicketBefore()
    {
        // The live feed refreshes the list on a pool thread; the screen starts a new ticket (the last guest has paid)
        // just as the refresh takes the kept order's fresh copy from the list.
        ListRead? read = null;
        // The controller reads its orders through a ListRead proxy, so the test can act while the
        // list is being read.
        var (ctl, orders) = await TillAsync("till-1", null, host: o => (IOrdersPosHost)(read = ListRead.Of(o)));
        Assert.NotNull((await ctl.SaveAsync(default, sendKitchen: false, keepOpen: true))?.OrderId);
        Task? started = null;
        // While the refresh reads Orders, a new ticket is started on another pool thread and
        // waited on for up to 500 ms.
        read!.Reading = () => { started = Task.Run(() => ctl.StartNewOrder(null, "loc-1")); started.Wait(500); };
        // The refresh runs off the test's thread, as the live feed's does.
        await Task.Run(() => orders.RefreshAsync(default));
        await started!;
        // The refresh finished after the new ticket started, yet the new ticket keeps no target
        // order from the saved ticket.
        Assert.Null(ctl.Taking.Value.TargetOrder);
    }

    /// <summary>The till's order list as the controller reads it: the test's step runs while the orders are read, once.</summary>
    public class ListRead : System.Reflection.DispatchProxy
    {
        /// <summary>
        /// The real orders API that every call is forwarded to. It is set by Of right after the
        /// proxy is created.
        /// </summary>
        private OrdersApi _api = null!;
        /// <summary>
        /// Runs once, while the Orders property is read. It is null when nothing should run.
        /// </summary>
        public Action? Reading;

        public static ListRead Of(OrdersApi api)
        {
            // DispatchProxy.Create returns the proxy as IOrdersPosHost, so it is cast through
            // object to reach the ListRead fields.
            var read = (ListRead)(object)Create<IOrdersPosHost, ListRead>();
            read._api = api;
            return read;
        }

        protected override object? Invoke(System.Reflection.MethodInfo? method, object?[]? args)
        {
            // Only the Orders getter triggers the step. Interlocked.Exchange clears it as it is
            // taken, so even concurrent reads run it at most once.
            if (method!.Name == "get_Orders") Interlocked.Exchange(ref Reading, null)?.Invoke();
            // Every call, the getter included, goes on to the real OrdersApi with the same
            // arguments.
            return method.Invoke(_api, args);
        }
    }

    [Fact]
    public async Task FreePriceAddsAnOpenAmountLineAndRepricesALineBackToTheMenuPrice()
    {
        var (ctl, _) = await TillAsync("till-1");
        var s = new PosFreePriceSettings();
        var manager = ctl.FreePriceOperatorOf(new RolePermissions { Role = "manager", CanApprove = true }, "st-2");
        var espresso = ctl.Taking.Value.Lines.Single();
        var before = ctl.Taking.Value.Subtotal;

        // An open amount of 99.5 at quantity 2, decided for the manager operator with a new line
        // id.
        var open = PosFreePrice.Decide(s, manager, new OpenAmountInput(99.5, 2, "Пирог"), null, ctl.NewFreePriceLineId(), null, false);
        Assert.True(ctl.AddOpenAmountLine(open, "Пирог", null, null));
        // The same decision cannot add a second line, so the subtotal grows by 99.5 × 2 = 199 only
        // once.
        Assert.False(ctl.AddOpenAmountLine(open, "Пирог", null, null));
        Assert.Equal(before + 199, ctl.Taking.Value.Subtotal);

        var state = PosOrderController.PriceLineOf(espresso);
        // The espresso line is re-priced to 50 under the same settings and operator.
        var cut = PosFreePrice.DecideLinePrice(s, manager, state, 50, false, null);
        Assert.True((await ctl.SetLinePriceAsync(cut, null)).Ok);
        var cheap = ctl.Taking.Value.Lines.Single(l => l.LineId == espresso.LineId);
        Assert.Equal(50, cheap.ItemPrice);
        // The re-priced line still knows its menu price; going back restores it.
        Assert.Equal(espresso.ItemPrice, PosOrderController.PriceLineOf(cheap).BasePrice);
        // With the flag true, the line goes back to its menu price; the amount 0 is passed
        // alongside.
        var back = PosFreePrice.DecideLinePrice(s, manager, PosOrderController.PriceLineOf(cheap), 0, true, null);
        Assert.True((await ctl.SetLinePriceAsync(back, null)).Ok);
        Assert.Equal(espresso.ItemPrice, ctl.Taking.Value.Lines.Single(l => l.LineId == espresso.LineId).ItemPrice);
        // Going back to the menu price leaves no price override on the line.
        Assert.Null(ctl.Taking.Value.Lines.Single(l => l.LineId == espresso.LineId).PriceOverride);
    }
}
