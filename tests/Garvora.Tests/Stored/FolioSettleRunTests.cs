/*
 * Tests FolioSettleRun.RunAsync on a card plan for a folio that carries one 5000-minor EUR hold.
 * Deps records each signal payload and each saved hold into lists shared by all three runs. After
 * the first run captures from the hold, Single on sent shows that the refused run and the
 * declined-receipt run sent nothing more.
 */
using System.Text.Json.Nodes;
using Garvora.Pos.Card;
using Garvora.Pos.Hotel;
using Xunit;

namespace Garvora.Tests.Stored;

public sealed class FolioSettleRunTests
{
    /// <summary>
    /// Amounts are in minor units: 5000 is 50.00 EUR, so a 30 charge fits within the hold and an 80
    /// charge exceeds it.
    /// </summary>
    private static readonly FolioHold Hold = new("hold-1", 5000, "EUR", "held", "2026-12-15T00:00:00.000Z", "term-1", "sim");

    private static PosFolio Folio(double charged) => new("f1", "loc-1", "Иванов", "EUR", null)
    {
        Charges = [new FolioCharge("c1", charged, "o1")],
        Holds = [Hold],
    };

    /// <summary>
    /// Receipts come back Approved or Declined depending on approve. Each signal and hold save
    /// succeeds and is appended to sent or saved, and the clock is the real UTC time.
    /// </summary>
    private static FolioSettleDeps Deps(List<JsonObject> sent, List<FolioHold> saved, bool approve = true) => new(null,
        (_, _) => Task.FromResult(approve ? FolioReceiptOutcome.Approved : FolioReceiptOutcome.Declined),
        (p, _) => { sent.Add(p); return Task.FromResult(new SignalResult(true, null, null)); },
        (h, _) => { saved.Add(h); return Task.FromResult(new HoldSaveResult(true, null)); },
        () => DateTimeOffset.UtcNow, "shift-1", "EUR", null);

    [Fact]
    public async Task CardPartIsCapturedFromTheHoldAndRefusedOverIt()
    {
        List<JsonObject> sent = [];
        List<FolioHold> saved = [];
        var f = Folio(30);
        var done = await FolioSettleRun.RunAsync(f, FolioSettle.Plan(f, FolioStay.Returning, "card", null, false, null, 0), Deps(sent, saved), default);
        Assert.Equal(FolioSettleStatus.Done, done.Status);
        // A 30 charge captures 30 × 100 = 3000 minor from the hold. The one signal carries the
        // hold's id as opId, and the saved hold is marked captured.
        Assert.Equal(3000, Assert.IsType<CaptureHoldResult.Captured>(done.Capture).AmountMinor);
        Assert.Equal("hold-1", (string?)Assert.Single(sent)["opId"]);
        Assert.Equal("captured", Assert.Single(saved).Status);

        var big = Folio(80);
        var over = await FolioSettleRun.RunAsync(big, FolioSettle.Plan(big, FolioStay.Returning, "card", null, false, null, 0), Deps(sent, saved), default);
        Assert.Equal(FolioSettleStatus.Refused, over.Status);
        // The 80 charge is 8000 minor, over the 5000 held: the plan reports Exceeds, and the run
        // is refused before anything is sent.
        Assert.Equal(8000, Assert.IsType<HoldSettlePlan.Exceeds>(over.HoldPlan).AmountMinor);
        Assert.Single(sent);

        // The plan's last argument is 1 here, and approve is false, so the receipt is declined.
        // The run ends ReceiptFailed without sending a signal.
        var declined = await FolioSettleRun.RunAsync(f, FolioSettle.Plan(f, FolioStay.Returning, "card", null, false, null, 1), Deps(sent, saved, false), default);
        Assert.Equal(FolioSettleStatus.ReceiptFailed, declined.Status);
        Assert.Single(sent);
    }
}
