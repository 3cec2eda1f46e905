using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Auth.Canon;
using Garvora.BridgeStandIn;
using Garvora.Core.Models;
using Garvora.Orders.Pay;
using Garvora.Orders.Taking;
using Garvora.Platform.Linux.Secrets;
using Garvora.Pos;
using Garvora.Pos.Card;
using Garvora.Pos.Controller;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Xunit;

namespace Garvora.Tests.Checkout;

/// <summary>Checkout against the cloud stand-in and the bridge stand-in (cards of 5000 or more declined), both on free loopback ports.</summary>
public sealed partial class CheckoutTests : IAsyncLifetime
{
    private SignedIn _till = null!;
    private BridgeStandIn.BridgeStandIn _bridgeStandIn = null!;
    private AuthServices _auth = null!;
    private CheckoutHost _host = null!;
    /// <summary>
    /// The host's debt policy callback returns this pair on each call, so a test can change the
    /// limit and whether the signed-in user may approve between steps.
    /// </summary>
    private (long? Limit, bool CanApprove) _debtPolicy = (null, false);

    public async Task InitializeAsync()
    {
        _till = await SignedIn.StartAsync("checkout");
        // DeclineOver is what the card decline test relies on: its 6000 bill is refused.
        _bridgeStandIn = new BridgeStandIn.BridgeStandIn(new BridgeOptions { Port = 0, DataDir = Path.Combine(_till.Dir, "bridge"), DeclineOver = 5000 });
        await _bridgeStandIn.StartAsync();

        _auth = await _till.SignInAsync("cashier@example.test");

        var bridge = new PosBridge(new PosPrefs(Path.Combine(_till.Dir, "pos-prefs.json"),
            new FileSecretStore(Path.Combine(_till.Dir, "bridge-secrets.json"), NullLog.Instance)), "till-1");
        await bridge.StartPairAsync("127.0.0.1", _bridgeStandIn.Port, _bridgeStandIn.Pin);
        await bridge.ConfirmAsync(true);
        _host = new CheckoutHost(new OrderPaymentsApi(_auth.Sessions, _auth.Http),
            new PosFiscalChannel(bridge.FiscalSaleAsync, bridge.FiscalStatusAsync), new CardChargeFlow(bridge, Path.Combine(_till.Dir, "card-charges.json")),
            (_, _) => Task.FromResult(_debtPolicy));
    }

    public async Task DisposeAsync()
    {
        await _bridgeStandIn.DisposeAsync();
        await _till.DisposeAsync();
    }

    /// <summary>An open order of the given total at the stand-in, opened on the pay sheet.</summary>
    private async Task<OrderSummary> OpenOrderAsync(double total)
    {
        var order = await new OrdersApi(_auth.Sessions, _auth.Http).SubmitAsync(new OrderTicket
        {
            LocationId = "loc-1",
            Lines = [new TicketLine { LineId = "l1", ItemId = "it-latte", Name = "Латте", Quantity = 1, ItemPrice = total }],
        }, default);
        // Opening the order on the host makes it the one that the next ConfirmAsync or debt call
        // pays.
        _host.Open(new PayingState(order, "RUB"));
        return order;
    }

    private async Task<JsonObject> StoredAsync(string orderId)
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", await _auth.Sessions.CurrentIdTokenAsync());
        // Reads every order of loc-1 in any status straight from the cloud's HTTP API with the
        // session's ID token, independent of what the host believes.
        var all = await http.GetFromJsonAsync<JsonArray>(_till.Url + "/api/orders?locationId=loc-1&status=all");
        return all!.OfType<JsonObject>().Single(o => (string?)o["orderId"] == orderId);
    }

    private string[] FiscalReceipts() =>
        Directory.Exists(Path.Combine(_bridgeStandIn.DataDir, "fiscal")) ? Directory.GetFiles(Path.Combine(_bridgeStandIn.DataDir, "fiscal")) : [];

    [Fact]
    public void CashTwoThousandForTwelveThirtyFourWithTenPercentTipGivesChange()
    {
        // 1234 with a 10% tip gives a tip of 123.4 and a payable amount of 1357.4; 2000 tendered
        // leaves 642.6 in change, and 1000 is not enough.
        var f = CheckoutLogic.Figures(null, 1234, 0, "cash", 10, "");
        Assert.Equal(123.4, f.Tip);
        Assert.Equal(1357.4, f.Payable);
        var tender = CashTender.Resolve("2 000", f.Payable);
        Assert.True(tender.Enough);
        Assert.Equal(642.6, tender.Change);
        Assert.False(CashTender.Resolve("1000", f.Payable).Enough);
        Assert.False(CheckoutLogic.CanConfirm(false, false, "cash", CashTender.Resolve("1000", f.Payable)));
        // The field lets any number of points through: a sum that can't be read is no money given, not an error.
        Assert.False(CashTender.Resolve("1000..", f.Payable).Enough);
        // A cash discount comes off the bill for cash only; the tip is counted before it.
        var discounted = CheckoutLogic.Figures(null, 1000, 5, "cash", 10, "");
        // Tip and discount are both taken from the 1000: 1000 + 100 tip - 50 discount = 1050 for
        // cash, while card gets no discount and pays 1100.
        Assert.Equal(1050, discounted.Payable);
        Assert.Equal(1100, CheckoutLogic.Figures(null, 1000, 5, "card", 10, "").Payable);
    }

    [Fact]
    public async Task CashIsRoundedToTheLocationsStepWithTheTip()
    {
        var order = await OpenOrderAsync(680);
        // Step 50 without the down-only flag: 680 plus the 45 tip is 725, which rounds to 750, and
        // 1000 tendered leaves 250.
        _host.Open(new PayingState(order, "RUB"), null, new PosCashRounding.Rule(50, false));
        await _host.ConfirmAsync(new PayChoice(45, "cash", null, null, 1000));
        Assert.Equal(750, Assert.IsType<PaymentProgress.Done>(_host.State.Value.Progress).Total);
        Assert.Equal(250, _host.State.Value.ResultChange);
    }

    [Fact]
    public async Task SplitCashAndCardBalancesAndClosesTheOrder()
    {
        // 1000 cash against 1357.4 with no card amount typed: the card takes the rest, 357.4, and
        // the split balances. With 300 typed for the card (the last flag), the card stays at 300,
        // 57.4 remains, and the split cannot be confirmed.
        var s = PosMixed.Tender(1357.4, "1000", "", false);
        Assert.Equal(357.4, s.Card);
        Assert.IsType<PosMixedStatus.Balanced>(PosMixed.Status(1357.4, s));
        var typed = PosMixed.Tender(1357.4, "1000", "300", true);
        Assert.Equal(57.4, Assert.IsType<PosMixedStatus.Remaining>(PosMixed.Status(1357.4, typed)).Amount);
        Assert.False(PosMixed.CanConfirm(1357.4, typed));

        var order = await OpenOrderAsync(1357.4);
        await _host.ConfirmMixedAsync(0, null, null, s);
        var done = Assert.IsType<PaymentProgress.Done>(_host.State.Value.Progress);
        Assert.Equal("mixed", done.Method);
        var stored = await StoredAsync(order.OrderId);
        Assert.Equal("paid", (string?)stored["status"]);
        // The stored order holds two payments, cash first and then card.
        Assert.Equal(["cash", "card"], stored["payments"]!.AsArray().Select(p => (string?)p!["method"]));
    }

    [Fact]
    public async Task DebtOverTheLimitNeedsAManager()
    {
        // With this limit and no right to approve, the 150 debt first asks to be confirmed (last
        // flag false). Once confirmed it is refused, with no progress and the order left open.
        _debtPolicy = (10_000, false);
        var order = await OpenOrderAsync(150);
        await _host.DebtOpenAsync();
        var guest = new DebtGuest("79001234567", "Анна");
        await _host.PayDebtAsync(0, null, null, guest, false);
        Assert.NotNull(_host.State.Value.Debt.Confirm);
        await _host.PayDebtAsync(0, null, null, guest, true);
        Assert.NotNull(_host.State.Value.Debt.Error);
        Assert.Null(_host.State.Value.Progress);
        Assert.Equal("open", (string?)(await StoredAsync(order.OrderId))["status"]);

        // A manager signed in (may approve): the same debt goes on account once confirmed.
        _debtPolicy = (10_000, true);
        await _host.DebtOpenAsync();
        await _host.PayDebtAsync(0, null, null, guest, true);
        Assert.IsType<PaymentProgress.Done>(_host.State.Value.Progress);
        Assert.Equal("paid", (string?)(await StoredAsync(order.OrderId))["status"]);
    }

    [Fact]
    public async Task CardDeclinedByTheBridgeLeavesTheOrderUnpaid()
    {
        var order = await OpenOrderAsync(6000);
        await _host.ConfirmAsync(new PayChoice(0, "card", null, null, null));
        Assert.IsType<PaymentProgress.Failed>(_host.State.Value.Progress);
        Assert.NotNull(_host.State.Value.Paying);
        Assert.Equal("open", (string?)(await StoredAsync(order.OrderId))["status"]);
        Assert.Empty(FiscalReceipts());
    }

    [Fact]
    public async Task PaidOrderIsClosedAtTheCloudAndItsFiscalReceiptRecordedAtTheBridge()
    {
        var order = await OpenOrderAsync(1234);
        // A 123.4 tip on 1234 makes the 1357.4 receipt total; 2000 cash leaves 642.6. The stored
        // order's first fiscal receipt carries number 1.
        await _host.ConfirmAsync(new PayChoice(123.4, "cash", null, null, 2000));
        var done = Assert.IsType<PaymentProgress.Done>(_host.State.Value.Progress);
        Assert.True(done.FiscalOk);
        Assert.True(done.ReceiptRecorded);
        Assert.Equal(CanonOutcome.Done, done.Canon);
        Assert.Equal(642.6, _host.State.Value.ResultChange);

        var stored = await StoredAsync(order.OrderId);
        Assert.Equal("paid", (string?)stored["status"]);
        var receipt = JsonNode.Parse(File.ReadAllText(Assert.Single(FiscalReceipts())))!;
        Assert.Equal(1357.4, (double?)receipt["total"]);
        Assert.Equal(1, (int?)stored["fiscalReceipts"]![0]!["number"]);
    }
}
