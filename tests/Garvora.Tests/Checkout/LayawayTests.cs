/*
 * Saves a layaway due 30 days ahead on an open order of 1000, pays 300 as an advance through the
 * payments API, and reads the layaway state back. Money is counted in minor units: 100 000 in
 * total, 30 000 paid and 70 000 left. A deposit of 80 000 is refused as too big, and the order
 * stays open until a further advance of 700 closes it.
 */
using System.Text.Json.Nodes;
using Garvora.Pos.Host;
using Garvora.Pos.Money.Layaway;
using Xunit;

namespace Garvora.Tests.Checkout;

public sealed partial class CheckoutTests
{
    [Fact]
    public async Task LayawayDepositThenTheRestClosesTheOrder()
    {
        var order = await OpenOrderAsync(1000);
        var ctl = PayController();
        var lay = PosLayaways.New(PosLayaways.AddDays(DateTime.Now.ToString("yyyy-MM-dd"), 30), "Анна", null, null, null, "");
        await ctl.SaveLayawayAsync("loc-1", order.OrderId, lay, default);
        var payments = new OrderPaymentsApi(_auth.Sessions, _auth.Http);
        // Each payment sent is a single cash entry marked as an advance.
        JsonArray Advance(double amount) => [new JsonObject { ["method"] = "cash", ["amount"] = amount, ["advance"] = true }];
        await payments.PayAsync("loc-1", order.OrderId, Advance(300), null, default);

        var st = (await ctl.PrepareLayawayAsync(order, false, default)).State!;
        Assert.Equal("Анна", st.Active!.CustomerName);
        Assert.Equal(new LayawayMoney(100_000, 30_000, 70_000), st.Money);
        Assert.False(st.HasPartials);
        Assert.Equal(LayawayError.DepositTooBig, PosLayaways.ValidatePayment(80_000, st.Money.RemainingMinor));
        Assert.Equal("open", (string?)(await StoredAsync(order.OrderId))["status"]);

        await payments.PayAsync("loc-1", order.OrderId, Advance(700), null, default);
        Assert.Equal("paid", (string?)(await StoredAsync(order.OrderId))["status"]);
    }
}
