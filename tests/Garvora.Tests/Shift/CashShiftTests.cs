/*
 * Exercises a location's cash shift end to end: opening float, pay-ins and pay-outs, cash and card
 * sales, payment-method changes, the X report, a close that can ask for a recount and a reason,
 * shift history, and the fiscal register's own shift through the local bridge. xUnit builds a new
 * instance per test, so InitializeAsync gives each test its own signed-in till and bridge.
 * TillAsync then signs in the cashier and returns two things: a CashShiftApi whose writes go
 * through a ShiftJournal over a started SyncRuntime, and a sale helper that submits and pays an
 * order. DisposeAsync releases the runtime, the bridge and the till.
 */
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.BridgeStandIn;
using Garvora.Core.Platform;
using Garvora.Platform.Linux.Secrets;
using Garvora.Pos;
using Garvora.Pos.Controller;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Money.PaymentAdjust;
using Garvora.Pos.ShiftClose;
using Garvora.Sync;
using Xunit;

namespace Garvora.Tests.Shift;

/// <summary>A cash shift against the cloud stand-in (shifts, movements, X/Z) and the register through the bridge stand-in.</summary>
public sealed class CashShiftTests : IAsyncLifetime
{
    private SignedIn _till = null!;
    private BridgeStandIn.BridgeStandIn _bridge = null!;
    /// <summary>
    /// Set only when a test calls TillAsync; the register test never does, so DisposeAsync disposes
    /// it only if present.
    /// </summary>
    private SyncRuntime? _sync;

    public async Task InitializeAsync()
    {
        _till = await SignedIn.StartAsync("shift");
        // Port 0 on both listeners leaves the port choice to the bridge; the register test reads
        // the chosen LocalPort back, and fiscal-op files are looked up under this DataDir.
        _bridge = new BridgeStandIn.BridgeStandIn(new BridgeOptions { Port = 0, LocalPort = 0, DataDir = Path.Combine(_till.Dir, "bridge") });
        await _bridge.StartAsync();
    }

    public async Task DisposeAsync()
    {
        _sync?.Dispose();
        await _bridge.DisposeAsync();
        await _till.DisposeAsync();
    }

    /// <summary>The cashier's till: its shift client writing through the command journal as the session wires it
    /// ({ApiBase}/cash-shift), and a sale of an order paid by one method through the order payments (its order id).</summary>
    private async Task<(CashShiftApi Shifts, Func<double, string, Task<string>> Sale)> TillAsync()
    {
        var dir = Path.Combine(_till.Dir, "till");
        var auth = await _till.SignInAsync("cashier@example.test", "till");
        var apiBase = (await auth.Sessions.BrandAsync()).ApiBase;
        // Only the cash-shift route resolves, to {ApiBase}/cash-shift; any other route name yields
        // null.
        var rpc = new RpcHttpTransport(route => route == "cash-shift" ? apiBase + "/cash-shift" : null,
            async () => await auth.Sessions.CurrentIdTokenAsync(), new OpsReceiptHttp(new SessionReceiptAuth(auth.Sessions)), ShiftJournal.Ids);
        var sync = new SyncRuntime("pos", new AppDataLayout(dir), auth.Storage, new PosSessionView(auth.Sessions, () => true), "test",
            [(RpcHttpTransport.Prefix, rpc)], 6000L);
        await sync.StartAsync();
        _sync = sync;
        // Shift writes go through a ShiftJournal that reads the runtime's engine through a lambda
        // at each use and takes replies from rpc.TakeResponse.
        var shifts = new CashShiftApi(auth.Http, async ct => (await auth.Sessions.BrandAsync(ct)).ApiBase, ct => auth.Sessions.CurrentIdTokenAsync(ct),
            new ShiftJournal(() => sync.Engine, rpc.TakeResponse, 4000L));
        var orders = new OrdersApi(auth.Sessions, auth.Http);
        var payments = new OrderPaymentsApi(auth.Sessions, auth.Http);
        // Submits one order of the given total at loc-1 and pays it in full in a single line of
        // that method with no tip. For example, sale(1234, "cash") adds one sale of 1234 to the
        // shift's cash line.
        return (shifts, async (amount, method) =>
        {
            var order = await orders.SubmitAsync(new OrderTicket { LocationId = "loc-1", Total = amount, StationId = "till" }, default);
            await payments.PayAsync("loc-1", order.OrderId, [new JsonObject { ["method"] = method, ["amount"] = amount, ["tip"] = 0 }], null, default);
            return order.OrderId;
        });
    }

    [Fact]
    public async Task OpenMovementsAndACashSaleMakeTheExpectedCashOfTheXReport()
    {
        var (shifts, sale) = await TillAsync();
        // ParseOpeningFloat reads the spaced entry "5 000" as 5000, the float the X report shows
        // below.
        var shift = await shifts.OpenAsync("loc-1", CashShiftMath.ParseOpeningFloat("5 000")!.Value, null, null, default);
        await shifts.MoveAsync(shift.Id, CashMovementType.PayIn, 1000, null, new SupplierPayout(null, null, CashMovementCategories.Change, null), false, default);
        await shifts.MoveAsync(shift.Id, CashMovementType.PayOut, 300, "молоко", new SupplierPayout("ООО Ферма", "Н-17", CashMovementCategories.Supplier, null), false, default);
        await sale(1234, "cash");

        var x = await shifts.XReportAsync(shift.Id, default);
        // Expected cash is float plus pay-ins minus pay-outs plus cash sales: 5000 + 1000 − 300 +
        // 1234 = 6934.
        Assert.Equal(6934, x.ExpectedCash);
        Assert.Equal(new CashReportLine(1, 1234), x.Cash);
        Assert.Equal((5000, 1000, 300), (x.OpeningFloat, x.PayIn, x.PayOut));
        // The paid supplier is found again for the next payout.
        Assert.Equal("ООО Ферма", Assert.Single(await shifts.SuppliersAsync("ферм", default)).Name);
        // Only one shift at a time per location.
        await Assert.ThrowsAsync<HttpRequestException>(() => shifts.OpenAsync("loc-1", 0, null, null, default));
    }

    [Fact]
    public async Task CloseBeyondToleranceAsksARecountThenAReasonAndKeepsTheShortageInZ()
    {
        var (shifts, sale) = await TillAsync();
        var shift = await shifts.OpenAsync("loc-1", 5000, null, null, default);
        await shifts.MoveAsync(shift.Id, CashMovementType.PayIn, 1000, null, new SupplierPayout(null, null, CashMovementCategories.Change, null), false, default);
        await shifts.MoveAsync(shift.Id, CashMovementType.PayOut, 300, null, new SupplierPayout(null, null, CashMovementCategories.Expense, null), false, default);
        await sale(1234, "cash");
        var x = await shifts.XReportAsync(shift.Id, default);

        // Counting 6900 against the expected 6934 is a shortage of 34, given as a kind and a
        // positive amount; the close replies below carry it signed, as −34.
        var d = CashShiftMath.Discrepancy(6900, x.ExpectedCash);
        Assert.Equal(new CashDiscrepancy(DiscrepancyKind.Shortage, 34), d);
        // The location allows 10: −34 is past it, so the close asks to confirm; −5 would not.
        Assert.True(CloseChecklist.ConfirmDiff(6900, x.ExpectedCash, 10, blind: false));
        Assert.False(CloseChecklist.ConfirmDiff(6929, x.ExpectedCash, 10, blind: false));

        // Closing with the same count takes three calls. The first returns Recount with the count,
        // the signed difference and the tolerance of 10. Repeating it returns ReasonNeeded. The
        // call that passes one of the offered reasons closes the shift.
        var recount = Assert.IsType<CloseOutcome.Recount>(await shifts.CloseAsync(shift.Id, 6900, null, null, null, default));
        Assert.Equal(new CloseRecount(6900, -34, 10), recount.Required);
        var reason = Assert.IsType<CloseOutcome.ReasonNeeded>(await shifts.CloseAsync(shift.Id, 6900, null, null, null, default));
        Assert.Equal(-34, reason.Discrepancy);
        Assert.NotEmpty(reason.Reasons);

        var closed = Assert.IsType<CloseOutcome.Closed>(await shifts.CloseAsync(shift.Id, 6900, null, null, reason.Reasons[0], default));
        Assert.False(closed.Shift.IsOpen);
        Assert.Equal((6900, -34), (closed.Shift.Report!.CountedCash, closed.Shift.Report.Discrepancy));
        var kept = Assert.Single(await shifts.HistoryAsync("loc-1", new ShiftHistoryFilter(ShiftHistoryPeriod.Today, ""), DateTimeOffset.UtcNow, default));
        Assert.Equal(-34, kept.Report!.Discrepancy);
    }

    /// <summary>A change of payment method on a sale counts in the sale's shift while it is open, and in the shift open
    /// when it is made once the sale's is closed; the closed shift's Z stays as it was.</summary>
    [Fact]
    public async Task AChangeOfPaymentMethodMovesItsAmountBetweenTheLinesOfTheShiftItCountsIn()
    {
        var (shifts, sale) = await TillAsync();
        var ctl = Checkout.CheckoutTests.PayController(_till.Auth, _till.Dir);
        // Each change is a new attempt with a fresh id that moves amount from one method to the
        // other, and the run must end Done. countIn is "original" or "current", as the two steps
        // below use it.
        async Task AdjustAsync(string orderId, string from, string to, double amount, string countIn) =>
            Assert.Equal(PaymentAdjustStage.Done, await PosPaymentAdjustRun.RunAsync(
                new PaymentAdjustAttempt(Guid.NewGuid().ToString("N"), orderId, new AdjustVerdict { FromMethod = from, ToMethod = to, Amount = amount },
                    null, countIn, false, null),
                new PaymentAdjustPorts(ctl.LoadOrderForGateAsync, ctl.PaymentAdjustAsync, ctl.TerminalCorrectionAsync, null, null), 0, default));

        var first = await shifts.OpenAsync("loc-1", 5000, null, null, default);
        var cashOrder = await sale(1000, "cash");
        var cardOrder = await sale(500, "card");
        // Cash 1000 and card 500 become cash 800 and card 700 after 200 moves to card, then cash
        // 850 and card 650 after 50 moves back. Expected cash is 5000 + 850 = 5850, so closing
        // with 5850 leaves no discrepancy.
        await AdjustAsync(cashOrder, "cash", "card", 200, "original");
        await AdjustAsync(cardOrder, "card", "cash", 50, "original");
        var x = await shifts.XReportAsync(first.Id, default);
        Assert.Equal((850d, 650d, 5850d), (x.Cash.Total, x.Card.Total, x.ExpectedCash));
        var closed = Assert.IsType<CloseOutcome.Closed>(await shifts.CloseAsync(first.Id, 5850, null, null, null, default));
        Assert.Equal(0, closed.Shift.Report!.Discrepancy);

        var second = await shifts.OpenAsync("loc-1", 3000, null, null, default);
        // With the first shift closed, this change counted in "current" lands in the second shift:
        // cash −100, card 100, expected cash 3000 − 100 = 2900. The first shift's Z below still
        // reads 850, 650, 5850 and 0.
        await AdjustAsync(cashOrder, "cash", "card", 100, "current");
        x = await shifts.XReportAsync(second.Id, default);
        Assert.Equal((-100d, 100d, 2900d), (x.Cash.Total, x.Card.Total, x.ExpectedCash));
        var z = (await shifts.HistoryAsync("loc-1", new ShiftHistoryFilter(ShiftHistoryPeriod.Today, ""), DateTimeOffset.UtcNow, default))
            .Single(h => h.Id == first.Id).Report!;
        Assert.Equal((850d, 650d, 5850d, 0d), (z.Cash.Total, z.Card.Total, z.ExpectedCash, z.Discrepancy));
    }

    [Fact]
    public async Task RegisterZAfterTheShiftCloseIsRecordedByTheBridge()
    {
        // The bridge client keeps its prefs and secrets in the till's folder and is then pointed
        // at the bridge's chosen loopback port.
        var bridge = new PosBridge(new PosPrefs(Path.Combine(_till.Dir, "pos-prefs.json"),
            new FileSecretStore(Path.Combine(_till.Dir, "secrets.json"), NullLog.Instance)), "till-1");
        bridge.LocalPort.Value = _bridge.LocalPort;
        var kkt = new PosFiscalOps(bridge);

        // No register shift yet: Z is refused with its code, the guide says to open the shift.
        Assert.Equal(new FiscalOpResult.Refused("shift_closed"), await kkt.SendAsync(FiscalCommand.Z, "loc-1"));
        Assert.IsType<FiscalOpResult.Ok>(await kkt.SendAsync(FiscalCommand.OpenShift, "loc-1"));
        Assert.IsType<FiscalOpResult.Ok>(await kkt.SendAsync(FiscalCommand.Cash, "loc-1",
            new JsonObject { ["sign"] = 1, ["amountMinor"] = 100_000, ["text"] = PosFiscalOps.CashTextOf("размен") }));
        // Taking out 100_001 minor units, one more than the 100_000 just put in, is refused with
        // no_cash.
        Assert.Equal(new FiscalOpResult.Refused("no_cash"), await kkt.SendAsync(FiscalCommand.Cash, "loc-1",
            new JsonObject { ["sign"] = -1, ["amountMinor"] = 100_001 }));
        var status = Assert.IsType<FiscalOpResult.Ok>(await kkt.SendAsync(FiscalCommand.Status, "loc-1"));
        Assert.True(CloseChecklist.KktShiftOpen(status.Data));

        Assert.IsType<FiscalOpResult.Ok>(await kkt.SendAsync(FiscalCommand.Z, "loc-1"));
        // The fiscal-op files are sorted by name and the last one must be the Z's, which holds
        // only if names sort in the order the ops were written.
        var ops = Directory.GetFiles(Path.Combine(_bridge.DataDir, "fiscal-ops")).Order().ToList();
        Assert.EndsWith("-z.json", ops[^1]);
        status = Assert.IsType<FiscalOpResult.Ok>(await kkt.SendAsync(FiscalCommand.Status, "loc-1"));
        Assert.False(CloseChecklist.KktShiftOpen(status.Data));
        Assert.NotNull((string?)status.Data!["lastZ"]);
    }
}
