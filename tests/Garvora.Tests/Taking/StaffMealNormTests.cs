/*
 * Checks a location's staff-meal allowance. It starts as StaffMealPolicy.None, is saved by a
 * manager as one meal and 500 a day into the location's settings.json, and reads back as
 * StaffMealPolicy(1, 500). With one meal already used today, another meal breaks the count of one,
 * while 150 plus 150 stays within 500, so only "count" is reported.
 */
using Garvora.Pos.Money.Comp;
using Xunit;

namespace Garvora.Tests.Taking;

/// <summary>The staff meal allowance of a location, kept in its settings at the cloud stand-in.</summary>
public sealed class StaffMealNormTests
{
    [Fact]
    public async Task NormSavedByTheManagerIsTheLocationsAndASecondMealBreaksIt()
    {
        await using var till = await SignedIn.StartAsync("t5");
        await till.SignInAsync();
        var ctl = (await till.SessionAsync()).Controller;
        Assert.Equal(StaffMealPolicy.None, await ctl.StaffMealPolicyAsync("loc-1"));
        Assert.True(ctl.CanSaveStaffMealPolicy);

        Assert.True((await ctl.SaveStaffMealPolicyAsync("loc-1", PosStaffMeal.ParseNorm("1", "500"))).Ok);
        // The settings file is found by searching the cloud directory and keeping the single path
        // under loc-1.
        var stored = File.ReadAllText(Directory.GetFiles(Path.Combine(till.Dir, "cloud"), "settings.json", SearchOption.AllDirectories)
            .Single(f => f.Contains("/locations/loc-1/")));
        Assert.Contains("\"staffMeal\":{\"perDayCount\":1,\"perDayAmount\":500}", stored);
        var norm = await ctl.StaffMealPolicyAsync("loc-1");
        Assert.Equal(new StaffMealPolicy(1, 500), norm);
        Assert.Equal(["count"], PosStaffMeal.Breaches(norm, new StaffMealUsage(1, 150), 150));
    }
}
