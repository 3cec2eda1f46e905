using Garvora.Pos.Hotel;
using Xunit;

namespace Garvora.Tests.Stored;

public sealed class FolioSettleTests
{
    private static PosFolio Folio(double charged, double paid, string? room = "101") => new("f1", "loc-1", "Иванов", "EUR", room)
    {
        Charges = [new FolioCharge("c1", charged, "o1")],
        Payments = paid == 0 ? [] : [new FolioPayment(paid, "card")],
    };

    [Fact]
    public void SettleWithSplitAndOverpayGivesTheRightChange()
    {
        var f = Folio(125.5, 25);
        Assert.Equal(100.5, FolioMoney.Balance(f));

        // Cash over the balance: the folio takes the balance, the rest is change.
        Assert.False(FolioSettle.Blocked(false, false, 100.5, "cash", "150", false, null));
        var cash = FolioSettle.Plan(f, FolioStay.Returning, "cash", "150", false, null, 0);
        Assert.Equal(49.5, cash.Change);
        Assert.Equal(10050, cash.BalanceMinor);
        Assert.Equal(100.5, Assert.Single(cash.Tenders).Amount);
        Assert.True(FolioSettle.Blocked(false, false, 100.5, "cash", "100", false, null));

        // Split: part in cash, the rest by card, no change; cash covering all is not a split.
        var split = FolioSettle.Plan(f, FolioStay.Returning, "cash", null, true, "40,25", 0);
        Assert.Equal([("cash", 40.25), ("card", 60.25)], split.Tenders.Select(t => (t.Method, t.Amount)));
        Assert.Equal(0, split.Change);
        Assert.True(FolioSettle.Blocked(false, false, 100.5, "cash", null, true, "100.5"));

        // Overpaid: closing gives the surplus back; an open stay keeps it and has nothing to take.
        var over = Folio(80, 100);
        Assert.True(FolioSettle.Overpaid(over));
        Assert.Equal(-20, Assert.Single(FolioSettle.Plan(over, FolioStay.Returning, "cash", null, false, null, 0).Tenders).Amount);
        Assert.True(FolioSettle.Blocked(false, true, -20, "cash", null, false, null));
        Assert.True(FolioSettle.Plan(over, FolioStay.StayPayment, "cash", null, false, null, 0).PayOnly);
    }

    [Fact]
    public void StayGateKeepsAnOccupiedRoomsFolioOpen()
    {
        var f = Folio(10, 0);
        Assert.Equal(FolioStay.StayPayment, FolioSettle.StayGate(f, [f], ["101"]));
        Assert.Equal(FolioStay.Returning, FolioSettle.StayGate(f, [f], ["102"]));
        Assert.Equal(FolioStay.Unknown, FolioSettle.StayGate(f, [f], null));
        var next = f with { Id = "f2" };
        Assert.Equal(FolioStay.Returning, FolioSettle.StayGate(f, [f, next], ["101"]));
    }
}
