/*
 * Runs hall operations through the till session as the window starts it, against a local cloud
 * whose data directory the tests write to and read from directly. PutOrder puts order documents
 * into the orders bucket as if they came from outside the till, and Stored reads a document back
 * to check what the server wrote. The tests cover bookings, the waitlist, moving and splitting
 * bills between tables, waiter calls, and accepting, rejecting and handing over online orders.
 * Each test uses its own named till.
 */
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Pos.App.Screens;
using Garvora.Pos.App.Session;
using Garvora.Pos.Data;
using Garvora.Pos.Hall.Timeline;
using Garvora.Pos.Hall.Waitlist;
using Garvora.Pos.Taking;
using Xunit;

namespace Garvora.Tests.Hall;

/// <summary>Hall jobs through the till's session as PosWindow starts it, against the cloud stand-in.</summary>
public sealed class HallJobsTests
{
    /// <summary>
    /// All orders, bookings and waitlists here belong to this location.
    /// </summary>
    private static readonly string Loc = "loc-1";

    /// <summary>An order the stand-in holds as if it came from outside the till (an online order, a table's call).</summary>
    internal static string PutOrder(SignedIn s, string id, string status, bool call = false, string? table = null)
    {
        // Writes under the server's data directory at
        // buckets/garvora-orders/orders/loc-1/<id>.json. The server then serves the document as an
        // existing order.
        var path = Path.Combine(s.Dir, "cloud", "buckets", "garvora-orders", "orders", Loc, id + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The order has number 90, no lines, created and updated now, and an optional table code
        // and active waiter call.
        File.WriteAllText(path, new JsonObject
        {
            ["orderId"] = id, ["orderNumber"] = 90, ["locationId"] = Loc, ["status"] = status, ["tableCode"] = table,
            ["waiterCallActive"] = call, ["createdAt"] = DateTimeOffset.UtcNow.ToString("O"),
            ["updatedAt"] = DateTimeOffset.UtcNow.ToString("O"), ["lines"] = new JsonArray(),
        }.ToJsonString());
        // Returned so a test can change the document or read it back with Stored.
        return path;
    }

    /// <summary>
    /// Reads the document as the server has stored it.
    /// </summary>
    private static JsonNode Stored(string path) => JsonNode.Parse(File.ReadAllText(path))!;

    [Fact]
    public async Task BookingIsCreatedConfirmedMovedAndSeatedAtTheStandIn()
    {
        await using var s = await SignedIn.StartAsync("hall-jobs");
        await s.SignInAsync();
        var session = await s.SessionAsync();
        await session.Hall.OpenAsync(Loc);

        // The booking starts two hours from now.
        var start = TimelineBooking.Iso(DateTimeOffset.UtcNow.AddHours(2).ToUnixTimeMilliseconds());
        var booking = await session.Hall.CreateReservationAsync(new NewReservationInput(start, 90, 2, "Анна", null, null, "t-1", "Стол 1"), default);
        Assert.NotNull(booking);
        Assert.True(await session.Hall.ConfirmReservationAsync(booking, default));
        // Reassigns the confirmed booking to table t-3, taken from the hall state's table codes.
        Assert.True(await session.Hall.AssignReservationTableAsync(booking, session.Hall.State.Value.TableCodes.Single(t => t.Id == "t-3"), default));
        Assert.True(await session.Hall.SeatReservationAsync(booking, default));
        var read = await new ReservationsRepository(session.Storage, session.Auth.Sessions).FetchReservationsAsync(Loc, default);
        // Read back from storage, the only booking is seated at t-3.
        Assert.Equal(("seated", "t-3"), read.Select(r => (r.Status, r.CodeId)).Single());
    }

    [Fact]
    public async Task WaitlistAddsAPartyAndSeatsItAtTheSuggestedTable()
    {
        await using var s = await SignedIn.StartAsync("waitlist-jobs");
        await s.SignInAsync();
        var session = await s.SessionAsync();
        await session.Hall.OpenAsync(Loc);
        var list = WaitlistView.ControllerFor(session);
        await list.OpenAsync(Loc, default);

        // Adds a party of 5 through the controller's fresh draft.
        Assert.True(await list.AddAsync(list.NewDraft() with { Name = "Борис", PartySize = 5 }, default));
        var entry = Assert.Single(list.State.Value.File.Entries);
        Assert.True(await list.InviteAsync(entry, default));
        // With null for the table, the seat step picks a table itself. Here it picks t-4.
        var table = await list.SeatAsync(list.State.Value.File.Entries.Single(), null, default);
        Assert.Equal("t-4", table?.CodeId);

        var stored = await new WaitlistRepository(session.Storage, session.Auth.Sessions).FetchAsync(Loc, default);
        Assert.Equal(("seated", "t-4"), stored.Entries.Select(e => (e.Status, e.CodeId)).Single());
    }

    [Fact]
    public async Task BillMovesToAFreeTableAndAClosedOneIsRefusedAtTheStandIn()
    {
        await using var s = await SignedIn.StartAsync("transfer-jobs");
        await s.SignInAsync();
        var session = await s.SessionAsync();
        var open = PutOrder(s, "o-1", "open", table: "t-1");
        // A completed order on t-2, used to show that a closed bill is refused.
        PutOrder(s, "o-2", "completed", table: "t-2");
        await session.Monitor.RefreshAsync();
        OrderSummary Order(string id) => session.Monitor.Orders.Orders.Single(o => o.OrderId == id);

        // The open bill moves from t-1 to the free table t-3.
        Assert.True((await session.Monitor.TransferOrderToTableAsync(Order("o-1"), "t-3", "Стол 3", "?", "ok")).Success);
        // The server's document now names t-3 as its table.
        Assert.Equal("t-3", (string?)Stored(open)["tableCode"]);
        var refused = await session.Monitor.TransferOrderToTableAsync(Order("o-2"), "t-4", "Стол 4", "?", "ok");
        // Moving the completed bill fails and reports the server's refusal text.
        Assert.Equal((false, "заказ уже изменён"), (refused.Success, refused.Error));
    }

    [Fact]
    public async Task PartOfALineMovesToAFreeTableAsANewBillWithTheTablesNameAndTheMoveIsToldInWords()
    {
        await using var s = await SignedIn.StartAsync("move-lines-jobs");
        await s.SignInAsync();
        var session = await s.SessionAsync();
        var path = PutOrder(s, "o-1", "open", table: "t-1");
        var stored = Stored(path).AsObject();
        stored["totalAmount"] = 300;
        // One line of quantity 2 totalling 300, so one unit is worth 150.
        stored["lines"] = new JsonArray(new JsonObject { ["lineId"] = "l-1", ["itemId"] = "it-espresso", ["name"] = "Эспрессо", ["quantity"] = 2, ["lineTotal"] = 300 });
        // Marks the order as sent to the kitchen, which later makes the merge ask for approval.
        stored["sentToKitchenAt"] = DateTimeOffset.UtcNow.ToString("O");
        File.WriteAllText(path, stored.ToJsonString());
        await session.Monitor.RefreshAsync();

        // Moves one of the two units of l-1 to table t-3.
        var outcome = await session.Controller.MoveLinesAsync(session.Monitor.Orders.Orders.Single(o => o.OrderId == "o-1"),
            [new MoveRef("l-1", 1)], new MoveToTable("t-3", "Стол 3"), null, default);
        var done = Assert.IsType<MoveLinesOutcome.Done>(outcome);
        // The new bill holds one unit: 300 split by quantity 1 of 2 gives 150, on t-3 with the
        // given name.
        Assert.Equal((150.0, "t-3", "Стол 3"), (done.To.TotalAmount, done.To.QrCode, done.To.QrCodeName));
        // The source document keeps the other unit, so its total drops from 300 to 150.
        Assert.Equal(150, (double?)Stored(path)["totalAmount"]);
        var texts = MoveLinesTexts.From(session.Text);
        // None of the four outcome texts may show a raw key containing "MoveLines".
        Assert.All(new[] { texts.Done, texts.Failed, texts.NetworkError, texts.Rejected }, t => Assert.DoesNotContain("MoveLines", t));

        // The moved line stays sent to the kitchen: merging its new bill back asks for a PIN, naming the line.
        string? asked = null;
        // The approval hook records what it is asked about and returns null, which the merge
        // treats as denied.
        session.Controller.MoveApproval = detail => { asked = detail; return Task.FromResult<Garvora.Orders.Taking.ReceiptApproval?>(null); };
        Assert.IsType<MoveLinesOutcome.Denied>(await session.Controller.MergeBillsAsync(done.To,
            session.Monitor.Orders.Orders.Single(o => o.OrderId == "o-1"), "Стол 1", default));
        // The approval request names the new bill's number and the moved item.
        Assert.Equal($"#{done.To.OrderNumber}: Эспрессо", asked);
    }

    [Fact]
    public async Task WaiterCallAgesFromTheGuestsCallAndLeavesWithItsBillMergedAway()
    {
        await using var s = await SignedIn.StartAsync("call-jobs");
        await s.SignInAsync();
        var session = await s.SessionAsync();
        // Two open bills on t-1 and t-2, each with one line. A waiter call is posted for each
        // through the server's HTTP endpoint.
        foreach (var (id, table) in new[] { ("o-1", "t-1"), ("o-2", "t-2") })
        {
            var path = PutOrder(s, id, "open", table: table);
            var stored = Stored(path).AsObject();
            stored["lines"] = new JsonArray(new JsonObject { ["lineId"] = "l-" + id, ["itemId"] = "it-espresso", ["quantity"] = 1, ["lineTotal"] = 150 });
            File.WriteAllText(path, stored.ToJsonString());
            using var http = new HttpClient();
            (await http.PostAsync(s.Url + $"/api/orders/{id}/call", new StringContent("{\"locationId\":\"loc-1\"}"))).EnsureSuccessStatusCode();
        }
        // The guest at table 1 called half an hour ago; the bill changes now.
        var first = Stored(Path.Combine(s.Dir, "cloud", "buckets", "garvora-orders", "orders", Loc, "o-1.json")).AsObject();
        // Backdates table 1's call by 31 minutes so it counts as old.
        first["waiterCallAt"] = DateTimeOffset.UtcNow.AddMinutes(-31).ToString("O");
        File.WriteAllText(Path.Combine(s.Dir, "cloud", "buckets", "garvora-orders", "orders", Loc, "o-1.json"), first.ToJsonString());
        await session.Monitor.RefreshAsync();
        OrderSummary Order(string id) => session.Monitor.Orders.Orders.Single(o => o.OrderId == id);
        // Printing the precheck on o-1 now is the change that follows the call.
        await session.Monitor.MarkPrecheckPrintedAsync(Order("o-1"), DateTimeOffset.UtcNow.ToString("O"));
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // o-1's aged call no longer counts as valid, while o-2's fresh call still does.
        Assert.False(Garvora.Orders.Logic.OrderDisplay.IsWaiterCallValid(now, Order("o-1")));
        Assert.True(Garvora.Orders.Logic.OrderDisplay.IsWaiterCallValid(now, Order("o-2")));

        // Merges o-2 into o-1. Afterwards o-2 has status "merged" and its call is no longer valid.
        Assert.IsType<MoveLinesOutcome.Done>(await session.Controller.MergeBillsAsync(Order("o-2"), Order("o-1"), "Стол 1", default));
        Assert.Equal("merged", Order("o-2").Status);
        Assert.False(Garvora.Orders.Logic.OrderDisplay.IsWaiterCallValid(now, Order("o-2")));
    }

    [Fact]
    public async Task OnlineOrderIsAcceptedOrRejectedWithItsReasonAndHandedOverAtTheStandIn()
    {
        await using var s = await SignedIn.StartAsync("online-jobs");
        await s.SignInAsync();
        var session = await s.SessionAsync();
        // Status "new" is what puts both orders in the awaiting-acceptance list.
        var first = PutOrder(s, "web-1", "new");
        var second = PutOrder(s, "web-2", "new");
        await session.Monitor.RefreshAsync();
        // Sorted, because the list's order is not what is being checked.
        Assert.Equal(["web-1", "web-2"], session.Monitor.Orders.AwaitingAcceptance.Select(o => o.OrderId).Order());

        await session.Monitor.AcceptOrderAsync(session.Monitor.Orders.Orders.Single(o => o.OrderId == "web-1"));
        // The rejection reason is stored as cancelReason, next to status "rejected".
        await session.Monitor.RejectOrderAsync(session.Monitor.Orders.Orders.Single(o => o.OrderId == "web-2"), "нет курьера");
        Assert.Equal("accepted", (string?)Stored(first)["status"]);
        Assert.Equal(("rejected", "нет курьера"), ((string?)Stored(second)["status"], (string?)Stored(second)["cancelReason"]));
        Assert.Empty(session.Monitor.Orders.AwaitingAcceptance);

        // The accepted order is handed over at the counter: the stand-in's document says so.
        await new PosModels(session).Receipts.MarkHandedOverAsync(session.Monitor.Orders.Orders.Single(o => o.OrderId == "web-1"));
        Assert.True((bool?)Stored(first)["handedOver"]);
    }
}
