/*
 * Creates a QR pay link for an open order of 500 and pays it as a guest with a plain POST to the
 * link's URL. Both the link and the stored order then read paid, and a new link for the paid order
 * is refused with the code paid.
 */
using Garvora.Pos.Money.PayLink;
using Xunit;

namespace Garvora.Tests.Checkout;

public sealed partial class CheckoutTests
{
    [Fact]
    public async Task QrPayLinkPaidByTheGuestClosesTheOrderAndTheLinkReadsPaid()
    {
        var order = await OpenOrderAsync(500);
        var ctl = PayController();
        var link = await ctl.QrPayLinkAsync(order, "ru", default);
        Assert.NotNull(link);
        var issued = Assert.IsType<PayLinkCall.Ok>(await ctl.PayLinkCreateAsync(order, "link", null, null, "ru", link.Url, "op-1", default));
        Assert.Equal("active", issued.View.State);

        using var guest = new HttpClient();
        (await guest.PostAsync(link.Url, null)).EnsureSuccessStatusCode();
        Assert.Equal("paid", Assert.IsType<PayLinkCall.Ok>(await ctl.PayLinkStatusAsync(order, default)).View.State);
        Assert.Equal("paid", (string?)(await StoredAsync(order.OrderId))["status"]);
        Assert.Equal("paid", Assert.IsType<PayLinkCall.Refused>(await ctl.PayLinkCreateAsync(order, "link", null, null, "ru", null, "op-2", default)).Code);
    }
}
