/*
 * Holds the controller factory that the checkout tests share, and a test that moves part of a card
 * payment to cash. The order is paid 1000 by card. Evaluation refuses a move of more than that and
 * passes 400 with a PIN required. PosPaymentAdjustRun carries the attempt through the controller's
 * load, adjust and terminal correction calls, and a second run under the same key records nothing
 * more. A 700 move afterwards exceeds the 600 left on card and fails at the cloud.
 */
using Garvora.Auth;
using Garvora.Core.Staff;
using Garvora.Pos.Controller;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Money.PaymentAdjust;
using Xunit;

namespace Garvora.Tests.Checkout;

public sealed partial class CheckoutTests
{
    /// <summary>The till's controller with its pay part over the same cloud stand-in.</summary>
    private PosOrderController PayController() => PayController(_auth, _till.Dir);

    /// <summary>
    /// Static, so other test classes can build a controller over their own session and directory.
    /// The staff API takes its base URL from the session's brand and its token from the current ID
    /// token, and MoneyApi posts through that API.
    /// </summary>
    internal static PosOrderController PayController(AuthServices auth, string dir)
    {
        var api = new StaffApi(auth.Http, async ct => (await auth.Sessions.BrandAsync(ct)).ApiBase, ct => auth.Sessions.CurrentIdTokenAsync(ct));
        return new PosOrderController(new PosControllerServices
        {
            Orders = new OrdersApi(auth.Sessions, auth.Http), Post = MoneyApi.Of(api), Cloud = api,
            PaymentAdjustDebtsPath = Path.Combine(dir, "adjust-debts.json"),
        }, new PosControllerOptions());
    }

    [Fact]
    public async Task PaymentAdjustOfAPaidReceiptMovesTheAmountBetweenMethodsAtTheCloud()
    {
        var order = await OpenOrderAsync(1000);
        await _host.ConfirmAsync(new PayChoice(0, "card", null, null, null));
        var ctl = PayController();
        var settings = PosPaymentAdjust.Normalize("""{"enabled": true}""");
        var canon = (await ctl.LoadOrderForGateAsync(order.OrderId, default))!;
        var paid = PosPaymentAdjust.OrderOf(canon, null, _ => DateTime.Today.ToString("yyyy-MM-dd"));
        Assert.Equal(["card"], PosPaymentAdjust.Sources(paid, "DE"));
        PaymentAdjustInput Input(string amount) => new(settings, "DE", paid, "card", "cash", amount, PaymentAdjustReasonKinds.Other, true, false, false,
            new AdjustApprover("sub", false));
        // 1000.01 is more than the 1000 paid by card and is refused with adjust.amount; 400 is
        // allowed but needs a PIN.
        Assert.Equal("adjust.amount", PosPaymentAdjust.Evaluate(PaymentAdjustReasonKinds.Other, Input("1000.01")).Refusal);
        var verdict = PosPaymentAdjust.Evaluate(PaymentAdjustReasonKinds.Other, Input("400"));
        Assert.True(verdict.Ok);
        Assert.True(verdict.NeedsPin);

        var attempt = new PaymentAdjustAttempt("op-1", order.OrderId, verdict, "guest paid cash", "current", true, null);
        var ports = new PaymentAdjustPorts(ctl.LoadOrderForGateAsync, ctl.PaymentAdjustAsync, ctl.TerminalCorrectionAsync, null, null);
        Assert.Equal(PaymentAdjustStage.Done, await PosPaymentAdjustRun.RunAsync(attempt, ports, 0, default));
        // A resumed run under the same key finds the change recorded and records nothing twice.
        Assert.Equal(PaymentAdjustStage.Done, await PosPaymentAdjustRun.RunAsync(attempt, ports, 1, default));

        var after = PosPaymentAdjust.OrderOf((await ctl.LoadOrderForGateAsync(order.OrderId, default))!, null, _ => "");
        // After moving 400 out of 1000, the card holds 600 and cash holds 400, stored as 60000 and
        // 40000 minor units.
        Assert.Equal([new AdjustTender("card", 60000), new AdjustTender("cash", 40000)], PosPaymentAdjust.TendersAfter(after.Tenders, after.Adjustments));
        // More than the card still holds is refused by the cloud.
        var over = new PaymentAdjustAttempt("op-2", order.OrderId, PosPaymentAdjust.Evaluate(PaymentAdjustReasonKinds.Other, Input("700")) , null, "current", false, null);
        Assert.Equal(PaymentAdjustStage.Failed, await PosPaymentAdjustRun.RunAsync(over, ports, 0, default));
        // The receipt history offers the adjustment on the order's sale that nothing refunded.
        var sale = new Receipt { Type = "sale", OrderId = order.OrderId };
        Assert.True(Garvora.Pos.App.Screens.OrderTakingView.PaymentAdjustRowAllowed(sale, ReceiptsMath.RefundStateOf(sale, [])));
    }
}
