/*
 * Tests appointment checkout, the shared terminal's save plan and the kitchen screens' setup
 * through static helpers. The appointment tests pass a reservation and a catalog lookup, Menu,
 * that knows only the "cut" service at 1500. They check the outcome of opening a visit, which
 * price wins and which visits are listed for today. The shared-terminal test reads the plan before
 * a save and the step after it, and the kitchen test parses a screens file.
 */
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Pos.OrderKitchen;
using Garvora.Pos.Service.Appointments;
using Garvora.Pos.Taking;
using Xunit;

namespace Garvora.Tests.Taking;

/// <summary>Appointment visits, the shared terminal's save plan and the kitchen screens' setup.</summary>
public sealed class TakingServicesTests
{
    /// <summary>
    /// Returns a hit for "cut" only; any other service id finds nothing.
    /// </summary>
    private static readonly Func<string, VisitCatalogHit?> Menu = id => id == "cut" ? new VisitCatalogHit("cut", "Haircut", 1500) : null;

    [Fact]
    public void VisitOpensOnlyForAnUnpaidBillableServiceWithItsDepositPaid()
    {
        // A confirmed, unpaid reservation for "cut" with no deposit opens a visit.
        var r = new Reservation { Id = "r1", Name = "Ann", ServiceId = "cut", ResourceId = "sub-1", Status = "confirmed" };
        Assert.Equal(VisitOpenOutcome.Opened, PosAppointmentCheckout.Check(r, Menu).Outcome);
        Assert.Equal(VisitOpenOutcome.NotBillable, PosAppointmentCheckout.Check(r with { Status = "no-show" }, Menu).Outcome);
        // Without a service the visit is not billable, while a service the catalog lacks gives
        // NotFound below.
        Assert.Equal(VisitOpenOutcome.NotBillable, PosAppointmentCheckout.Check(r with { ServiceId = null }, Menu).Outcome);
        Assert.Equal(VisitOpenOutcome.AlreadyPaid, PosAppointmentCheckout.Check(r with { PaidOrderId = "o-9" }, Menu).Outcome);
        var deposit = PosAppointmentCheckout.Check(r with { DepositMinor = 2500 }, Menu);
        // An unpaid deposit blocks the visit, and the outcome carries the amount, 2500.
        Assert.Equal((VisitOpenOutcome.NeedsDeposit, 2500L), (deposit.Outcome, deposit.DepositMinor));
        Assert.Equal(VisitOpenOutcome.Opened, PosAppointmentCheckout.Check(r with { DepositMinor = 2500, DepositPaid = true }, Menu).Outcome);
        Assert.Equal(VisitOpenOutcome.NotFound, PosAppointmentCheckout.Check(r with { ServiceId = "gone" }, Menu).Outcome);
        // The provider's own price wins over the menu's.
        var provider = new EmployeeEntry { Sub = "sub-1", Offerings = [new ProviderOffering("cut", 1800)] };
        // The provider's 1800 for "cut" beats the menu's 1500.
        Assert.Equal(1800, PosAppointmentCheckout.Price(Menu("cut")!, PosAppointmentCheckout.Offerings(provider)));
        // With no provider the menu's 1500 stands.
        Assert.Equal(1500, PosAppointmentCheckout.Price(Menu("cut")!, PosAppointmentCheckout.Offerings(null)));
    }

    [Fact]
    public void TodaysRowsAreTodaysLiveOrPaidVisitsInTheLocationsZoneFoundByPhoneDigits()
    {
        // A fixed UTC+3 zone with no daylight-saving rules.
        var zone = TimeZoneInfo.CreateCustomTimeZone("plus3", TimeSpan.FromHours(3), "plus3", "plus3");
        var now = new DateTimeOffset(2026, 12, 14, 20, 0, 0, TimeSpan.Zero); // 23:00 there
        // Each phone ends with the id's length, so "late" ends in -4 and "early" in -5.
        Reservation Visit(string id, string start, string status = "confirmed", string? paid = null) =>
            new() { Id = id, Name = id, Phone = "+7 900 111-22-" + id.Length, ServiceId = "cut", Start = start, Status = status, PaidOrderId = paid };
        // At UTC+3: late is 22:30, early 09:00, cancelled 11:00, tomorrow 00:30 on the 15th; the
        // table reservation has no service.
        var list = new[]
        {
            Visit("late", "2026-12-14T19:30:00Z"),
            Visit("early", "2026-12-14T06:00:00Z", "completed", "o-1"),
            Visit("cancelled", "2026-12-14T08:00:00Z", "cancelled"),
            Visit("tomorrow", "2026-12-14T21:30:00Z"), // 00:30 the next day there
            new Reservation { Id = "table", Name = "table", Start = "2026-12-14T10:00:00Z" },
        };
        var rows = PosAppointmentCheckout.TodaysRows(list, now, zone, id => "Haircut", _ => null);
        // Cancelled, tomorrow's and the serviceless entries are left out; the two kept come in
        // start order, 09:00 before 22:30.
        Assert.Equal(["early", "late"], rows.Select(r => r.Id));
        // The completed, paid visit is listed but marked Done.
        Assert.True(rows[0].Done);
        Assert.Equal("22:30", PosAppointmentCheckout.Time(rows[1].Start, zone));
        // Only digits are compared: "(111) 22-4" gives 111224, found in late's +7 900 111-22-4 but
        // not in early's, which ends in 5.
        Assert.Equal(["late"], PosAppointmentCheckout.Filter(rows, "(111) 22-4").Select(r => r.Id));
    }

    [Fact]
    public void SharedTerminalLocksAfterASavedTableBillOnly()
    {
        // Sharing on, asking on save and locking after a save.
        var cfg = new PosSharedTerminal { On = true, AskOnSave = true, LockAfterSave = true };
        // At a table both parts of the plan are true.
        Assert.Equal(new PosSharedSavePlan(true, true), PosSharedSave.PlanOf(cfg, tableMode: true));
        Assert.Equal(PosAfterSave.Lock, PosSharedSave.After(cfg, true, saved: true));
        // Without a completed save nothing follows.
        Assert.Equal(PosAfterSave.None, PosSharedSave.After(cfg, true, saved: false));
        // Takeaway never shares: a plain save, nothing after it.
        Assert.Equal(new PosSharedSavePlan(false, true), PosSharedSave.PlanOf(cfg, tableMode: false));
        Assert.Equal(PosAfterSave.None, PosSharedSave.After(cfg, false, true));
        // With locking off, a saved table bill goes on to a new order.
        Assert.Equal(PosAfterSave.NewOrder, PosSharedSave.After(cfg with { LockAfterSave = false }, true, true));
        // ParkOnly turns KeepOrder off in the plan.
        Assert.False(PosSharedSave.PlanOf(cfg with { ParkOnly = true }, true).KeepOrder);
        var texts = PosSharedTerminalTexts.ForLocale("en");
        // With a table the note names it; without one only the bill number shows.
        Assert.Equal("Table T4: bill #12 saved", PosSharedSave.LockNote(texts, "T4", "12"));
        Assert.Equal("Bill #12 saved", PosSharedSave.LockNote(texts, null, "12"));
    }

    [Fact]
    public void KitchenScreenConnectsOnlyItsEnabledLocations()
    {
        // k1 leaves "enabled" out and is connected; k2 sets it false and is not.
        var setup = PosKitchenSetup.Parse("""{"screens":[{"id":"k1","locationId":"loc-1"},{"id":"k2","locationId":"loc-2","enabled":false}]}""");
        Assert.True(setup.Connected("loc-1"));
        Assert.False(setup.Connected("loc-2"));
        // Unparsable JSON gives a setup that connects no location instead of throwing.
        Assert.False(PosKitchenSetup.Parse("{not json").Connected("loc-1"));
    }
}
