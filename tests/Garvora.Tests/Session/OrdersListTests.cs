using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Auth.Orders;
using Garvora.Core.Models;
using Garvora.Orders.Data;
using Garvora.Orders.Taking;
using Garvora.Platform.Linux.Secrets;
using Garvora.Pos;
using Garvora.Pos.Controller;
using Garvora.Pos.Host;
using Garvora.Sync;
using Xunit;

namespace Garvora.Tests.Session;

/// <summary>The session's orders list (live list with its saved copy) and the till's writes into an order's file.</summary>
public sealed class OrdersListTests : IAsyncLifetime
{
    private SignedIn _till = null!;

    public async Task InitializeAsync() => _till = await SignedIn.StartAsync("orders");

    public async Task DisposeAsync() => await _till.DisposeAsync();

    private async Task<AuthServices> SignInAsync()
    {
        var auth = await _till.SignInAsync("cashier@example.test");
        return auth;
    }

    private static Task<OrderSummary> SubmitAsync(AuthServices auth) => new OrdersApi(auth.Sessions, auth.Http).SubmitAsync(new OrderTicket
    {
        LocationId = "loc-1",
        Lines = [new TicketLine { LineId = "l1", ItemId = "it-espresso", Name = "Эспрессо", Quantity = 1, ItemPrice = 150 }],
        Total = 150,
    }, default);

    [Fact]
    public async Task TheListComesFromTheCloudAndFromItsSavedCopyWhenTheCloudIsGone()
    {
        var auth = await SignInAsync();
        var order = await SubmitAsync(auth);
        var live = new OrdersLiveList(new SessionOrdersListAuth(auth.Sessions), new SwrOrdersStore(auth.Cache),
            ct => auth.Storage.DownloadTextAsync(auth.Sessions.Brand.DataBucket, "users/own-1/orders.user.json", ct), auth.Http, NullLog.Instance);
        var orders = new OrdersRepository(auth.Storage, auth.Sessions, live.FetchAggregateTextAsync, live.PeekAggregateTextAgedAsync)
        {
            LocationsOf = _ => Task.FromResult<IReadOnlyList<LocationInfo>>([new LocationInfo { Id = "loc-1" }]),
        };
        await orders.RefreshAsync(default);
        Assert.Equal(order.OrderId, Assert.Single(orders.Orders).OrderId);
        Assert.Null(orders.StaleAge);

        await _till.Cloud.StopAsync();
        await orders.RefreshAsync(default);
        Assert.Equal(order.OrderId, Assert.Single(orders.Orders).OrderId);
        Assert.NotNull(orders.StaleAge);
    }

    [Fact]
    public async Task AHandOverIsLoggedInTheOrderFileAndShowsInTheList()
    {
        var auth = await SignInAsync();
        var order = await SubmitAsync(auth);
        var written = new List<string>();
        var signals = new SyncSignals(() => { });
        signals.Written += (_, key) => written.Add(key);
        var files = new OrderActionsRepository(auth.Storage, () => auth.Sessions.Brand.OrdersBucket, signals);
        var ctl = new PosOrderController(new PosControllerServices { Orders = new OrdersApi(auth.Sessions, auth.Http) }, new PosControllerOptions())
        {
            OrderFiles = files,
        };

        var done = await ctl.AppendPosLogAsync("orders/loc-1", order.OrderId, new JsonObject { ["action"] = "pickup_handover" },
            new JsonObject { ["handedOver"] = true }, default);
        Assert.True(done.Success);
        Assert.Equal(["orders/loc-1/" + order.OrderId + ".json"], written);
        var orders = new OrdersApi(auth.Sessions, auth.Http);
        await orders.RefreshAsync(default);
        Assert.True(orders.Orders.Single(o => o.OrderId == order.OrderId).HandedOver);
        var missing = await ctl.AppendPosLogAsync("orders/loc-1", "no-such-order", new JsonObject { ["action"] = "refund" }, null, default);
        Assert.False(missing.Success);
    }

    [Fact]
    public async Task ACashierSeesOnlyTheLocationsTheStaffFileGivesThem()
    {
        var auth = await SignInAsync();
        var locations = new LocationsRepository(auth.Storage, auth.Sessions, ct => auth.StaffScope(auth.Storage, ct));
        Assert.Equal(["loc-1"], (await locations.FetchAsync(default)).Select(l => l.Id));

        var staff = JsonNode.Parse(await auth.Storage.DownloadTextAsync("garvora-data", "users/own-1/staff.json"))!;
        staff["staff"]!.AsArray().Single(s => (string?)s!["id"] == "st-2")!["locations"] = new JsonArray("loc-9");
        await auth.Storage.PutBytesAsync("garvora-data", "users/own-1/staff.json", System.Text.Encoding.UTF8.GetBytes(staff.ToJsonString()));
        Assert.Empty(await locations.FetchAsync(default));
        Assert.Equal(StaffLocationsEmpty.NoAssignedLocations, locations.EmptyReason(0));
    }
}
