/*
 * Checks how the QR-pay state is worked out from the bill total, the payments so far, the payment
 * ids known when the window opened, and the order status. Amounts are in minor units, so 10000 is
 * a bill of 100.00.
 */
using Garvora.Pos.Money;
using Xunit;

namespace Garvora.Tests.Money;

public sealed class QrPayFlowTests
{
    [Fact]
    public void OnlyMoneyPaidAfterTheWindowOpenedCountsAndACoveredBillIsCovered()
    {
        var known = new HashSet<string> { "p-old" };
        // 2000 + 3000 paid leaves 5000 due, and only p-new, which is not in the known set, counts
        // as paid online since the window opened.
        var partial = QrPayFlow.Of(10000, [("p-old", 2000, true), ("p-new", 3000, true)], known, "open");
        Assert.Equal((QrPayPhase.Partial, 5000L, 3000L, false), (partial.Phase, partial.DueMinor, partial.OnlineSinceOpenMinor, partial.ClosedElsewhere));

        // 2000 + 8000 covers the 10000, so nothing is due.
        var covered = QrPayFlow.Of(10000, [("p-old", 2000, true), ("p-new", 8000, true)], known, "paid");
        Assert.Equal((QrPayPhase.Covered, 0L, false), (covered.Phase, covered.DueMinor, covered.ClosedElsewhere));

        // Status closed with money still due sets ClosedElsewhere, while the phase stays Waiting.
        var elsewhere = QrPayFlow.Of(10000, [("p-old", 2000, true)], known, "closed");
        Assert.Equal((QrPayPhase.Waiting, true), (elsewhere.Phase, elsewhere.ClosedElsewhere));
    }
}
