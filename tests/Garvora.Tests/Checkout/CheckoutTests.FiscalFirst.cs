/*
 * Covers a payment whose fiscal receipt prints while the cloud is stopped; the host then holds a
 * FiscalFirstPending entry and a journal record until the money is recorded. The first test
 * confirms receipt of the money while the cloud is still down and sees it fail. It then restarts
 * the cloud and retries, ending paid with a single receipt. The second test answers a card payment
 * with a refund receipt and checks that the card charge journal is emptied.
 */
using System.Text.Json.Nodes;
using Garvora.Orders.Pay;
using Garvora.Pos.Host;
using Xunit;

namespace Garvora.Tests.Checkout;

public sealed partial class CheckoutTests
{
    [Fact]
    public async Task ReceiptPrintedButPaymentNotRecordedWaitsAndIsRecordedWhenTheMoneyIsConfirmed()
    {
        var order = await OpenOrderAsync(500);
        // The cloud is stopped before confirming, so the receipt prints while recording the
        // payment cannot succeed.
        await _till.Cloud.StopAsync();
        await _host.ConfirmAsync(new PayChoice(0, "cash", null, null, 650));
        var ff = Assert.IsType<Garvora.Pos.Money.FiscalFirst.FiscalFirstPending>(_host.State.Value.FiscalFirst);
        // The pending amount is the bill's 500, not the 650 tendered; the change of 650 - 500 =
        // 150 appears once the retry records the payment.
        Assert.Equal((order.OrderId, "cash", 500d), (ff.OrderId, ff.Method, ff.Amount));
        Assert.Single(FiscalReceipts());
        Assert.Single(_host.Journal.At("loc-1"));
        Assert.Equal("card", CheckoutHost.FiscalFirstOtherTo(ff));

        // Подтверждение, пока облака нет, не проходит; «Повторить», когда облако вернулось, записывает оплату по уже
        // пробитому чеку, второй чек не пробивается.
        await _host.FiscalFirstReceivedAsync(null, null);
        Assert.IsType<PaymentProgress.Failed>(_host.State.Value.Progress);
        await _till.StopCloudAsync();
        await _till.RestartCloudAsync();
        await _host.RetryAsync();
        Assert.IsType<PaymentProgress.Done>(_host.State.Value.Progress);
        Assert.Equal(150, _host.State.Value.ResultChange);
        Assert.Null(_host.State.Value.FiscalFirst);
        Assert.Empty(_host.Journal.At(null));
        Assert.Equal("paid", (string?)(await StoredAsync(order.OrderId))["status"]);
        Assert.Single(FiscalReceipts());
    }

    [Fact]
    public async Task ARefundReceiptForACardAlreadyChargedTellsTheCashierToRefundTheCardOnTheTerminal()
    {
        var order = await OpenOrderAsync(500);
        await _till.Cloud.StopAsync();
        await _host.ConfirmAsync(new PayChoice(0, "card", null, null, null));
        Assert.True(_host.Journal.Of(order.OrderId)!.CardCharged);

        await _host.FiscalFirstRefundAsync();
        Assert.Null(_host.State.Value.FiscalFirst);
        // The 500 already charged by card is left as FiscalFirstCardRefund, for the cashier to
        // give back on the terminal.
        Assert.Equal(500, _host.State.Value.FiscalFirstCardRefund);
        Assert.Equal("refund", (string?)JsonNode.Parse(File.ReadAllText(FiscalReceipts().Order().Last()))!["type"]);
        // The charge is closed in the card journal: the next start does not offer to record it on the order.
        Assert.Equal("[]", File.ReadAllText(Path.Combine(_till.Dir, "card-charges.json")));
    }
}
