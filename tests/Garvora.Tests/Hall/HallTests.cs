using Garvora.Auth;
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Platform.Linux.Secrets;
using Garvora.Pos;
using Garvora.Pos.Controller;
using Garvora.Pos.Data;
using Garvora.Pos.Hall;
using Garvora.Pos.Hall.Timeline;
using Garvora.Pos.Hall.Waitlist;
using Garvora.Pos.Host;
using Garvora.Pos.Taking;
using Xunit;

namespace Garvora.Tests.Hall;

/// <summary>Floor statuses, bookings, the waitlist's table and moving lines between bills at the cloud stand-in.</summary>
public sealed class HallTests : IAsyncLifetime
{
    /// <summary>
    /// A fixed instant, so booking times in the tests do not depend on the machine's clock.
    /// </summary>
    private static readonly long Now = DateTimeOffset.Parse("2026-12-14T18:00:00Z").ToUnixTimeMilliseconds();
    /// <summary>
    /// Turns a minute offset from Now into an ISO time. For example, At(-10) is ten minutes before
    /// Now.
    /// </summary>
    private static string At(int minutes) => TimelineBooking.Iso(Now + minutes * 60_000L);

    /// <summary>
    /// Seats of 2, 6 and 4 give the waitlist tests their sizes.
    /// </summary>
    private static readonly TableCode[] Tables =
    [
        new("t-1", "1", "loc-1", false, "percentage", 0) { Seats = 2 },
        new("t-2", "2", "loc-1", false, "percentage", 0) { Seats = 6 },
        new("t-3", "3", "loc-1", false, "percentage", 0) { Seats = 4 },
    ];

    /// <summary>
    /// One hall with an element per table, ids "el-" + table id, placed at X = 0, 3 and 6 with
    /// width 2 so they do not overlap.
    /// </summary>
    private static readonly LocationFloorPlan Plan = new()
    {
        Halls = [new HallPlan { Id = "h", Name = "Зал", Elements = [.. Tables.Select((t, i) => new FloorElement { Id = "el-" + t.Id, CodeId = t.Id, X = i * 3, W = 2, H = 2 })] }],
    };

    private SignedIn _till = null!;

    public async Task InitializeAsync() => _till = await SignedIn.StartAsync("hall");

    public async Task DisposeAsync() => await _till.DisposeAsync();

    [Fact]
    public void OpenOrderMakesTableBusyAndBookingInHalfAnHourShowsReservationSoon()
    {
        var order = new OrderSummary { OrderId = "o-1", OrderNumber = 7, LocationId = "loc-1", Status = "open", QrCode = "t-1" };
        Reservation[] bookings =
        [
            new() { Id = "r-1", CodeId = "t-2", Start = At(30), DurationMinutes = 90, Status = "confirmed" },
            new() { Id = "r-2", CodeId = "t-3", Start = At(-10), DurationMinutes = 90, Status = "confirmed" },
        ];
        // r-1 starts in 30 minutes, so t-2 is soon reserved. r-2 began 10 minutes ago and runs 90,
        // so t-3 is reserved now. t-1 carries order o-1.
        var floor = PosTableFloor.Build(Plan, Tables, [order], bookings, Now, null, null);
        Assert.Equal(TableFloorStatus.Busy, floor.SpotOf("el-t-1")!.View.Status);
        Assert.Equal(TableFloorStatus.ReservationSoon, floor.SpotOf("el-t-2")!.View.Status);
        Assert.Equal(TableFloorStatus.Reserved, floor.SpotOf("el-t-3")!.View.Status);
        // The busy table's badge is the order number prefixed with "#".
        Assert.Equal("#7", floor.SpotOf("el-t-1")!.Badge);

        // The hall panel sees the same: busy, held by a booking, and free once the booking is cancelled.
        var statuses = HallLogic.TableStatuses(Plan, [order], [bookings[0] with { Status = "cancelled" }, bookings[1]], new HashSet<string>(), Now)
            .ToDictionary(s => s.CodeId, s => s.Status);
        Assert.Equal([TableStatus.Occupied, TableStatus.Free, TableStatus.Reserved], [statuses["t-1"], statuses["t-2"], statuses["t-3"]]);
    }

    [Fact]
    public void BookingOverlappingAnotherOnTheSameTableIsRefused()
    {
        // r-1 holds t-2 from minute 60 to minute 180 (a 120-minute booking).
        Reservation[] bookings = [new() { Id = "r-1", CodeId = "t-2", Start = At(60), DurationMinutes = 120, Status = "confirmed", Name = "Анна" }];
        // Each draft lasts 90 minutes and is placed by its start minute on the given table.
        TimelineDraft Draft(string table, int startMin) => new(table, table, Now + startMin * 60_000L, 90, 2, "Борис", "", null);

        // Minutes 120 to 210 overlap r-1's 60 to 180.
        Assert.Equal(TimelineDraftError.TimeConflict, TimelineBooking.Validate(Draft("t-2", 120), bookings, null));
        // A draft starting at minute 180, exactly when r-1 ends, is not a conflict.
        Assert.Equal(TimelineDraftError.None, TimelineBooking.Validate(Draft("t-2", 180), bookings, null));
        Assert.Equal(TimelineDraftError.None, TimelineBooking.Validate(Draft("t-3", 120), bookings, null));
        // Editing the booking itself is no conflict; a cancelled one holds nothing.
        Assert.Equal(TimelineDraftError.None, TimelineBooking.Validate(Draft("t-2", 90), bookings, "r-1"));
        Assert.Equal(TimelineDraftError.None, TimelineBooking.Validate(Draft("t-2", 90), [bookings[0] with { Status = "cancelled" }], null));
        // A copy of r-1 under another id, moved onto t-2, overlaps r-1 itself and is refused.
        Assert.False(TimelineBooking.CanMoveTo(bookings[0] with { Id = "r-2" }, "t-2", bookings));
    }

    [Fact]
    public void WaitlistSuggestsSmallestFreeTableThatSeatsTheParty()
    {
        var busy = new OrderSummary { OrderId = "o-1", LocationId = "loc-1", Status = "open", QrCode = "t-3" };
        // With t-3 busy, only t-1 (2 seats) and t-2 (6 seats) are free, in plan order.
        var free = WaitlistLogic.FreeTables(Plan, [busy], [], Tables, null, Now);
        Assert.Equal(["t-1", "t-2"], free.Select(t => t.CodeId));
        // A party of 3 does not fit t-1, so the 6-seat t-2 is suggested.
        Assert.Equal("t-2", WaitlistLogic.SuggestTable(free, 3, new Dictionary<string, Reservation>())!.CodeId);

        var all = WaitlistLogic.FreeTables(Plan, [], [], Tables, null, Now);
        Assert.Equal("t-1", WaitlistLogic.SuggestTable(all, 2, new Dictionary<string, Reservation>())!.CodeId);
        // With every table free, a party of 3 gets the 4-seat t-3, the smallest that seats 3.
        Assert.Equal("t-3", WaitlistLogic.SuggestTable(all, 3, new Dictionary<string, Reservation>())!.CodeId);
        // A table booked before the party would be done is passed over while another fits.
        var soon = WaitlistLogic.SoonReserved([new Reservation { Id = "r", CodeId = "t-3", Start = At(40), Status = "confirmed" }], 90, Now);
        Assert.Equal("t-2", WaitlistLogic.SuggestTable(all, 3, soon)!.CodeId);
        // No table seats 8, so there is no suggestion.
        Assert.Null(WaitlistLogic.SuggestTable(all, 8, soon));
    }

    [Fact]
    public async Task MovingLinesToAnotherTablesBillTakesAComboWithItsPartsAtTheStandIn()
    {
        // The controller is built by hand on a waiter's session instead of through the shell.
        var auth = await _till.SignInAsync("waiter@example.test");
        var orders = new OrdersApi(auth.Sessions, auth.Http);
        await orders.RefreshAsync(default);
        var ctl = new PosOrderController(new PosControllerServices
        {
            Orders = orders,
            Menu = new MenuRepositorySource(new MenuRepository(auth.Storage, auth.Sessions, auth.Cache)),
        }, new PosControllerOptions());
        // Moves gets the orders' refresh, so lists are reloaded after a move.
        ctl.Moves = new BillMovesApi(auth.Sessions, auth.Http, orders.RefreshAsync);
        var host = new TakingHost(ctl, () => false, () => orders.Orders, loc => loc, null);

        // First a bill with a soup on t-2, which becomes the move's only open target bill.
        ctl.StartNewOrder(new TableCode("t-2", "Стол 2", "loc-1", false, "percentage", 0), "loc-1");
        await ctl.MenuLoad;
        ctl.OpenItemOptions(ctl.MenuItem("it-soup")!);
        var other = await host.SaveBillAsync(default);
        ctl.StartNewOrder(new TableCode("t-1", "Стол 1", "loc-1", false, "percentage", 0), "loc-1");
        await ctl.MenuLoad;
        ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);
        ctl.OpenItemOptions(ctl.MenuItem("it-croissant")!);
        // A business lunch with croissant as main and latte as drink. Raising its quantity to 2
        // gives two combos.
        ctl.AddComboLine(ctl.MenuItem("it-lunch")!, new Dictionary<string, string> { ["main"] = "it-croissant", ["drink"] = "it-latte" });
        ctl.ChangeLineQty(ctl.Taking.Value.Lines.Single(l => l.ItemId == "it-lunch").LineId, +1);
        var bill = (await host.SaveBillAsync(default)).Bill!;

        // Texts map each key to itself. The access callback returns a fixed message, and the two
        // remaining callbacks do nothing.
        var move = TakingMoveLines.For(ctl, MoveLinesTexts.From(new PosText(k => k)), () => "no access", _ => { }, _ => { });
        Assert.True(move.CanOpen);
        await move.OpenAsync();
        var ui = move.State.Value!;
        // The combo's parts are not lines of their own: they move with it.
        Assert.Equal(["Эспрессо", "Круассан", "Бизнес-ланч"], ui.Lines.Select(l => l.Name));
        var target = Assert.Single(ui.Targets.OpenBills);
        Assert.Equal(other.Bill!.OrderId, target.OrderId);
        Assert.Equal(["t-3", "t-4"], ui.Targets.FreeTables.Select(t => t.Id));

        var pick = new MoveSelection { Target = target };
        // One espresso and one of the two lunches are moved to the t-2 bill.
        pick.Step(ui.Lines.Single(l => l.Name == "Эспрессо"), +1);
        pick.Step(ui.Lines.Single(l => l.Name == "Бизнес-ланч"), +1);
        await move.ConfirmAsync(pick.Refs, pick.Target);
        // Confirming closes the move state.
        Assert.Null(move.State.Value);
        // Left on screen: the croissant, one lunch, and that lunch's croissant and latte parts.
        Assert.Equal(["Круассан", "Бизнес-ланч", "Круассан", "Латте"], ctl.Taking.Value.SentLines.Select(l => l.Name));

        await orders.RefreshAsync(default);
        Assert.Equal(["it-croissant", "it-lunch", "it-croissant", "it-latte"], orders.Orders.Single(o => o.OrderId == bill.OrderId).ItemIds);
        Assert.Equal(["it-soup", "it-espresso", "it-lunch", "it-croissant", "it-latte"], orders.Orders.Single(o => o.OrderId == target.OrderId).ItemIds);
        Assert.Equal(180 + 470, orders.Orders.Single(o => o.OrderId == bill.OrderId).TotalAmount);
        // One of two combos moved: its parts' copies are still its parts on the bill they landed on.
        var landed = await ctl.Moves.FetchLinesAsync(orders.Orders.Single(o => o.OrderId == target.OrderId), default);
        var lunch = landed.Single(l => l.ItemId == "it-lunch").LineId;
        // The moved lunch's parts landed with line ids made from the lunch's line id plus ":main"
        // and ":drink".
        Assert.Equal([lunch + ":main", lunch + ":drink"], landed.Where(l => l.ItemId is "it-croissant" or "it-latte").Select(l => l.LineId));
    }
}
