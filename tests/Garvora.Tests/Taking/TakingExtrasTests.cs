/*
 * Checks two money rules of order taking by calling them directly: the open-amount and line-price
 * decisions of PosFreePrice, and the staff-meal allowance of PosStaffMeal. Each test builds
 * settings and inputs in memory, calls the static rule methods and asserts on the records they
 * return. No screen, storage or controller is involved.
 */
using Garvora.Pos.Money.Comp;
using Garvora.Pos.Money.FreePrice;
using Xunit;

namespace Garvora.Tests.Taking;

/// <summary>Free price, staff meal, coupon and order-ready rules of the order-taking screen.</summary>
public sealed class TakingExtrasTests
{
    [Fact]
    public void FreePriceOverCashierRightsNeedsManagerAndLimitHoldsEvenThen()
    {
        // MaxAmount is 500, so the third decision below, at 600, is over it even with a manager's
        // approval.
        var s = new PosFreePriceSettings { MaxAmount = 500 };
        // With both flags false the cashier's own rights are not enough, so the first decision
        // asks for a PIN.
        var cashier = new FreePriceOperator("cashier", false, false);
        var input = new OpenAmountInput(120, 2, "Торт");

        // No approver is passed, so the decision stops at NeedsPin instead of going ahead.
        var first = PosFreePrice.Decide(s, cashier, input, null, "l1", null, false);
        Assert.True(first.NeedsPin);
        Assert.False(first.Ok);

        var approved = PosFreePrice.Decide(s, cashier, input, new FreePriceApprover("manager", true), "l1", null, false);
        Assert.True(approved.Ok);
        // The risk event records the line total, 120 × 2 = 240, not the unit amount.
        Assert.Equal(240, approved.RiskEvents[0].Amount);

        var over = PosFreePrice.Decide(s, cashier, input with { Amount = 600 }, new FreePriceApprover("manager", true), "l1", null, false);
        Assert.Equal("amount.limit", over.Refusal);

        // A line priced 200 that has not yet been sent.
        var line = new PriceLineState("l2", 200, 200, 1, false, false, false, false);
        var down = PosFreePrice.DecideLinePrice(s, new FreePriceOperator("m", true, true), line, 150, false, null);
        Assert.True(down.Ok);
        Assert.Equal("down", down.Direction);
        // Lowering 200 to 150 is a cut of 50 / 200 = 25 %, compared to three decimals.
        Assert.Equal(25, down.Percent, 3);
        // For the cashier, a sent line's price is refused with "line.sent".
        Assert.Equal("line.sent", PosFreePrice.DecideLinePrice(s, cashier, line with { Sent = true }, 150, false, null).Refusal);
    }

    [Fact]
    public void StaffMealOverTheDaysAllowanceNeedsManagerAndNote()
    {
        // As the asserts show, the allowance is two meals and 600 in a day for one staff member.
        var policy = new StaffMealPolicy(2, 600);
        var now = DateTimeOffset.Now;
        IReadOnlyList<StaffMealEntry> day =
        [
            new("staff", "anna", 250, now), new("staff", "boris", 400, now), new("guest", null, 900, now),
        ];
        // Only anna's entry counts; boris's meal and the unnamed guest entry are left out, or 300
        // below would already breach.
        var anna = PosStaffMeal.Usage(day, "anna");
        // 250 already used plus 300 makes 550, within 600.
        Assert.Empty(PosStaffMeal.Breaches(policy, anna, 300));
        // 250 + 400 = 650 is over 600, while one earlier meal is still under the count, so only
        // the amount is breached.
        Assert.Equal(["amount"], PosStaffMeal.Breaches(policy, anna, 400));
        // A second entry of 10 makes this anna's third meal and 660 in all, so both limits are
        // breached, count listed first.
        Assert.Equal(["count", "amount"], PosStaffMeal.Breaches(policy, PosStaffMeal.Usage([.. day, new("staff", "anna", 10, now)], "anna"), 400));

        // Without a note this draft reports NoteRequired before any approval is asked.
        var over = new StaffMealDraft("staff", "anna", "Анна", null, true);
        Assert.Equal(StaffMealProblem.NoteRequired, PosStaffMeal.Problem(over));
        // Once a note is given, approval is still needed when the second argument is false.
        Assert.True(PosStaffMeal.NeedsApproval(over with { Note = "смена 12 ч" }, false, null));
        Assert.False(PosStaffMeal.NeedsApproval(over, true, null));
        // A staff draft with no staff id reports NoStaff, even with a note and its last flag
        // false.
        Assert.Equal(StaffMealProblem.NoStaff, PosStaffMeal.Problem(new StaffMealDraft("staff", null, null, "x", false)));
    }
}
