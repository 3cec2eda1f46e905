/*
 * Tests how the caller service ties a phone call to a POS order through a locally started cloud.
 * The first test posts a call, starts a delivery ticket with the caller as customer and links it
 * to the call with CallerLinks. After the ticket is submitted, the link holds the saved order id,
 * and later lookups find the address and the name. The second test shows that starting a call link
 * and then opening an existing bill leaves the link without an order id.
 */
using Garvora.Auth;
using Garvora.Core.Staff;
using Garvora.Platform.Linux.Secrets;
using Garvora.Pos.Controller;
using Garvora.Pos.Data;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Service.LastCaller;
using Garvora.Pos.Taking;
using Xunit;

namespace Garvora.Tests.Guest;

/// <summary>A phone call at the cloud stand-in becomes a delivery ticket whose saved order is the call's outcome.</summary>
public sealed class LastCallerCloudTests : IAsyncLifetime
{
    private SignedIn _till = null!;

    /// <summary>
    /// A fresh till for each test, disposed in DisposeAsync.
    /// </summary>
    public async Task InitializeAsync() => _till = await SignedIn.StartAsync("caller");

    public async Task DisposeAsync() => await _till.DisposeAsync();

    [Fact]
    public async Task CallStartsADeliveryTicketAndItsSavedOrderAnswersTheCall()
    {
        var auth = await _till.SignInAsync("cashier@example.test");
        var api = _till.Staff(auth);
        var orders = new OrdersApi(auth.Sessions, auth.Http);
        await orders.RefreshAsync(default);
        // The controller gets orders, menu, money and cloud services built from the cashier's
        // sign-in.
        var ctl = new PosOrderController(new PosControllerServices
        {
            Orders = orders,
            Menu = new MenuRepositorySource(new MenuRepository(auth.Storage, auth.Sessions, auth.Cache)),
            Post = MoneyApi.Of(api),
            Cloud = api,
        }, new PosControllerOptions());
        // The two delegates both complete with 0.
        var client = LastCallerClient.Of(api, auth.Storage, auth.Sessions,
            (_, _, _) => Task.FromResult(0), (_, _, _) => Task.FromResult(0));

        await api.PostAsync("/callers/calls", new System.Text.Json.Nodes.JsonObject { ["locationId"] = "loc-1", ["phone"] = "+7 900 123-45-67" }, default);
        // The posted call is the only recent call at "loc-1", and its candidate carries the call
        // id and phone.
        var call = Assert.Single(await client.RecentAsync(null, "loc-1", true, default));
        var candidate = Assert.IsType<CallerCandidate>(call.Candidate);
        // No earlier delivery exists for this number yet.
        Assert.Null(await client.LastDeliveryAsync("loc-1", candidate.Phone, default));

        ctl.StartNewOrder(null, "loc-1");
        await ctl.MenuLoad;
        var links = CallerLinks.Of(ctl);
        // The ticket becomes a delivery before the customer is attached and before the call link
        // starts.
        Assert.True(ctl.StartDeliveryTicket("Лесная ул., 5", null));
        Assert.Null(await ctl.AttachCustomerAsync(new PosTicketCustomer(candidate.Phone, "Ира"), null));
        links.Start(candidate.CallId, "loc-1");
        ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);
        ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);
        Assert.True(ctl.Taking.Value.DeliveryValid);
        // Submitting gives the saved order's id, which the link then records.
        var id = (await ctl.SubmitTicketAsync(default)).OrderId!;

        // The saved order is the call's; the next call from the number finds the name and the address.
        Assert.Equal(id, links.Current?.OrderId);
        // A lookup with the digits-only number "79001234567" finds the delivery saved under the
        // formatted number.
        Assert.Equal(new CallerAddress(null, "Лесная ул., 5"), await client.LastDeliveryAsync("loc-1", "79001234567", default));
        // The identity carries the name given on the ticket and a count of 1.
        Assert.Equal(new CallerIdentity("Ира", 1), await client.IdentityAsync("loc-1", candidate.Phone, default));
        await client.OutcomeAsync(null, "loc-1", candidate.CallId, id, default);
    }

    [Fact]
    public async Task ABillOpenedWhileTheCallAwaitsItsOrderDoesNotAnswerTheCall()
    {
        var auth = await _till.SignInAsync("cashier@example.test");
        var ctl = new PosOrderController(new PosControllerServices
        {
            Orders = new OrdersApi(auth.Sessions, auth.Http),
            Menu = new MenuRepositorySource(new MenuRepository(auth.Storage, auth.Sessions, auth.Cache)),
        }, new PosControllerOptions());
        ctl.StartNewOrder(null, "loc-1");
        await ctl.MenuLoad;
        ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);
        // The bill is saved without sending to the kitchen and is not kept open. This happens
        // before the call link starts.
        var bill = (await ctl.SaveAsync(default, sendKitchen: false, keepOpen: false))!;
        var links = CallerLinks.Of(ctl);
        links.Start("call-1", "loc-1");
        // Reopening the saved bill to add items does not give the waiting call an order.
        ctl.StartAddItems(bill);
        Assert.Null(links.Current!.OrderId);
    }
}
