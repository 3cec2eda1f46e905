/*
 * Drives the order controller's customer flow against the seeded orders API. A phone that is too
 * short is refused and a full one attaches a customer. On a fresh ticket that customer is listed
 * and can be found by the digits of the phone.
 */
using Garvora.Auth;
using Garvora.Platform.Linux.Secrets;
using Garvora.Pos.Controller;
using Garvora.Pos.Host;
using Xunit;

namespace Garvora.Tests.Layout;

/// <summary>The order screen's customer sheet: a typed phone attaches a customer, and the till finds them again.</summary>
public sealed class CustomerSheetTests : IAsyncLifetime
{
    private SignedIn _till = null!;

    public async Task InitializeAsync() => _till = await SignedIn.StartAsync("customer");

    public async Task DisposeAsync() => await _till.DisposeAsync();

    [Fact]
    public async Task TypedPhoneAttachesAndTheTillFindsTheCustomerOnTheNextTicket()
    {
        var auth = await _till.SignInAsync("cashier@example.test");
        var orders = new OrdersApi(auth.Sessions, auth.Http);
        await orders.RefreshAsync(default);
        // Only the orders service is supplied, and the customer flow below runs on it alone.
        var ctl = new PosOrderController(new PosControllerServices { Orders = orders }, new PosControllerOptions());

        ctl.StartNewOrder(null, "loc-1");
        ctl.OpenCustomer();
        ctl.SetCustomerPhone("12");
        // "12" is refused, so SaveCustomerAsync returns false and nothing is attached.
        Assert.False(await ctl.SaveCustomerAsync());
        ctl.SetCustomerPhone("+995 555 010 199");
        Assert.True(await ctl.SaveCustomerAsync());
        // The phone is kept as typed, with its plus sign and spaces.
        Assert.Equal("+995 555 010 199", ctl.Taking.Value.Customer?.Phone);
        ctl.CloseCustomer();

        ctl.StartNewOrder(null, "loc-1");
        ctl.OpenCustomer();
        Assert.Single(ctl.Taking.Value.CustomerMovement.Rows);
        ctl.SetCustomerQuery("0199");
        // The digits 0199 find the customer, and the hit's key is the phone reduced to its digits.
        Assert.Equal("995555010199", Assert.Single(ctl.CustomerUi.Value.Hits).Key);
        ctl.SetCustomerQuery("7777");
        Assert.Empty(ctl.CustomerUi.Value.Hits);
    }
}
