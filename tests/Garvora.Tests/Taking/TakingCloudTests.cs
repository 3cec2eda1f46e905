using Garvora.Auth;
using Garvora.CloudStub;
using Garvora.Core.Staff;
using Garvora.Platform.Linux.Secrets;
using Garvora.Pos.Controller;
using Garvora.Pos.Data;
using Garvora.Pos.Host;
using Garvora.Pos.ManagerAssist;
using Garvora.Pos.Money;
using Garvora.Pos.Service.OrderReady;
using Garvora.Pos.Taking;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Garvora.Tests.Taking;

/// <summary>Coupons and the order-ready call against the cloud stand-in (its seed menu and coupons) on a free loopback port.</summary>
public sealed class TakingCloudTests : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("garvora-coupon-").FullName;
    private WebApplication _cloud = null!;

    public async Task InitializeAsync()
    {
        _cloud = CloudServer.Build(["--port", "0", "--data", Path.Combine(_dir, "cloud")]);
        await _cloud.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _cloud.DisposeAsync();
        Directory.Delete(_dir, true);
    }

    private async Task<(PosOrderController Ctl, OrdersApi Orders)> TillAsync(string name) =>
        await TillAsync(name, null);

    private async Task<(PosOrderController Ctl, OrdersApi Orders)> TillAsync(string name, Action<StaffApi>? api)
    {
        var dir = Path.Combine(_dir, name);
        var auth = new AuthServices(new FileSecretStore(Path.Combine(dir, "secrets.json"), NullLog.Instance),
            new AuthContour(dir, n => n == AuthContour.EnvVar ? _cloud.Urls.Single() : null), Path.Combine(dir, "cache"), NullLog.Instance);
        await auth.Gateway.RequestCodeAsync("cashier@example.test", "linux");
        var code = File.ReadLines(Path.Combine(_dir, "cloud", "cloud.log")).Last().Split(": ").Last();
        await auth.Gateway.VerifyCodeAsync("cashier@example.test", code);
        var staffApi = new StaffApi(auth.Http, async ct => (await auth.Sessions.BrandAsync(ct)).ApiBase, ct => auth.Sessions.CurrentIdTokenAsync(ct));
        api?.Invoke(staffApi);
        var orders = new OrdersApi(auth.Sessions, auth.Http);
        await orders.RefreshAsync(default);
        var ctl = new PosOrderController(new PosControllerServices
        {
            Orders = orders,
            Menu = new MenuRepositorySource(new MenuRepository(auth.Storage, auth.Sessions, auth.Cache)),
            Post = MoneyApi.Of(staffApi),
            StationId = name,
        }, new PosControllerOptions());
        ctl.StartNewOrder(null, "loc-1");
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
        Assert.IsType<PosCouponResult.Applied>(await ctl.ApplyCouponCodeAsync(" welcome10 "));
        Assert.Equal(Math.Round(subtotal * 0.1, 2), ctl.Taking.Value.CouponOrderAmount);
        Assert.Equal(subtotal - ctl.Taking.Value.CouponOrderAmount, ctl.Taking.Value.Total);

        // The same code again leaves the one discount; a second till can't take the single-use code.
        Assert.Equal("already", Assert.IsType<PosCouponResult.Invalid>(await ctl.ApplyCouponCodeAsync("WELCOME10")).Reason);
        Assert.Equal(subtotal - ctl.Taking.Value.CouponOrderAmount, ctl.Taking.Value.Total);
        var (other, _) = await TillAsync("till-2");
        Assert.Equal("used", Assert.IsType<PosCouponResult.Invalid>(await other.ApplyCouponCodeAsync("WELCOME10")).Reason);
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
        var board = PosOrderReady.BoardFrom([open], null, 10);
        Assert.Equal([open.OrderNumber], board.Preparing);
        Assert.Empty(board.Ready);

        // Marking it ready goes to the stand-in, which stores the status; the board then shows it as ready.
        var signal = PosOrderReady.ReadySignal(open.Status, null)!;
        var ready = await orders.KitchenAsync("loc-1", id,
            new System.Text.Json.Nodes.JsonObject { ["action"] = "status", ["status"] = (string?)signal["status"] }, default);
        Assert.Null(PosOrderReady.ReadySignal(ready.Status, null));
        board = PosOrderReady.BoardFrom([ready], null, 10);
        Assert.Equal(open.OrderNumber, Assert.Single(board.Ready).OrderNumber);
        Assert.Empty(board.Preparing);
        Assert.Equal(PosCallState.Ready, Assert.Single(PosOrderReady.Callable([ready], "loc-1", DateTimeOffset.UtcNow, false)).State);

        var number = PosOrderReady.DisplayNumber(ready.OrderNumber)!;
        Assert.Equal(("loc-1", number), PosOrderReady.ParseCommand(PosOrderReady.CallFrame("loc-1", "00" + number)));
        Assert.Null(PosOrderReady.CallFrame("loc-1", "12a"));
    }

    [Fact]
    public async Task ManagerCallReachesManagersOnceAMinute()
    {
        ManagerAssistClient? first = null, second = null;
        ManagerAssistClient Client(StaffApi a) => new(new AssistPorts(a.GetAsync, a.PostAsync), () => true);
        await TillAsync("till-1", a => first = Client(a));
        await TillAsync("till-2", a => second = Client(a));

        var sent = await first!.CallAsync("loc-1", "Кафе", "Кассир", "Нужна помощь", default);
        Assert.Equal(AssistOutcomeKind.Sent, sent.Kind);
        Assert.True(sent.Called > 0);
        Assert.True(first.CoolingDown);
        Assert.Equal(AssistOutcomeKind.Cooldown, (await first.CallAsync("loc-1", null, null, "x", default)).Kind);
        // Another till of the same location is held back by the cloud.
        Assert.Equal(AssistOutcomeKind.SendCooldown, (await second!.CallAsync("loc-1", null, null, "x", default)).Kind);
    }
}
