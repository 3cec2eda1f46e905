/*
 * Tests charging a ticket to a hotel folio. Folios are created through the staff API's
 * /rpc/hotel-folios. A folio with a credit limit of 1 refuses the ticket with the Russian
 * over-limit text. An open folio takes the whole total, and a later charge on the same bill adds
 * only the new line. Lines covered by a meal package are left out of the folio charge.
 */
using System.Text.Json.Nodes;
using Garvora.Core.Staff;
using Garvora.Pos.Controller;
using Garvora.Pos.Hotel;
using Garvora.Pos.Service.Parcels;
using Xunit;

namespace Garvora.Tests.Taking;

public sealed partial class TakingCloudTests
{
    [Fact]
    public async Task TicketChargedToARoomLandsOnTheFolioAndOverTheLimitIsRefused()
    {
        // Filled in by the callback TillAsync runs with the till's staff API, before the
        // controller is built.
        StaffApi staff = null!;
        var (ctl, _) = await TillAsync("till-room", a => staff = a);
        await staff.PostAsync("/rpc/hotel-folios", new JsonObject { ["locationId"] = "loc-1", ["id"] = "f-open", ["label"] = "Иванов", ["currency"] = "RUB", ["roomId"] = "101" }, default);
        await staff.PostAsync("/rpc/hotel-folios", new JsonObject { ["locationId"] = "loc-1", ["id"] = "f-tight", ["label"] = "Петров", ["currency"] = "RUB", ["roomId"] = "102", ["creditLimit"] = 1 }, default);
        var total = ctl.Taking.Value.Total;
        // The ticket's total must exceed the tight folio's limit of 1 for the refusal below to be
        // meaningful.
        Assert.True(total > 1);

        var refused = await ctl.ChargeToFolioAsync("f-tight", "Петров", null, null, default);
        Assert.False(refused.Ok);
        Assert.Equal(PosPaymentCommandsTexts.ForLocale("ru").RoomOverLimit, refused.Error);

        var done = await ctl.ChargeToFolioAsync("f-open", "Иванов", null, null, default);
        Assert.True(done.Ok);
        // After a successful charge the ticket keeps the folio id, so a second charge on the same
        // bill goes to the same folio.
        Assert.Equal("f-open", ctl.Taking.Value.FolioId);
        var folio = (await new HotelClient(staff.PostAsync).FoliosAsync("loc-1", default)).Single(f => f.Id == "f-open");
        Assert.Equal((total, done.OrderId), (folio.Charges.Single().Amount, folio.Charges.Single().OrderId));

        // One more line on the same bill charged again: only that line goes on the folio.
        ctl.OpenItemOptions(ctl.MenuItem("it-croissant")!);
        var added = ctl.Taking.Value.Lines.Single(l => l.ItemId == "it-croissant").LineTotal;
        Assert.True((await ctl.ChargeToFolioAsync("f-open", "Иванов", null, null, default)).Ok);
        folio = (await new HotelClient(staff.PostAsync).FoliosAsync("loc-1", default)).Single(f => f.Id == "f-open");
        // The folio now holds two charges: the first ticket total and then the croissant line
        // alone, not the grown total.
        Assert.Equal([total, added], folio.Charges.Select(c => c.Amount));
    }

    [Fact]
    public async Task RoomChargeWithAMealPackagePostsOnlyWhatThePackageLeaves()
    {
        StaffApi staff = null!;
        var (ctl, _) = await TillAsync("till-meal", a => staff = a);
        await staff.PostAsync("/rpc/hotel-folios", new JsonObject { ["locationId"] = "loc-1", ["id"] = "f-meal", ["label"] = "Сидоров", ["currency"] = "RUB", ["roomId"] = "103" }, default);
        ctl.OpenItemOptions(ctl.MenuItem("it-croissant")!);
        var croissant = ctl.Taking.Value.Lines.Single(l => l.ItemId == "it-croissant");
        var total = ctl.Taking.Value.Total;

        // The meal choice names the croissant's line id, so the package covers that line and the
        // folio gets the total minus the croissant line.
        var done = await ctl.ChargeToFolioAsync("f-meal", "Сидоров", new MealChoice("breakfast", 1, "2026-12-15", [croissant.LineId]), "Завтрак", default);
        Assert.True(done.Ok);
        var folio = (await new HotelClient(staff.PostAsync).FoliosAsync("loc-1", default)).Single(f => f.Id == "f-meal");
        Assert.Equal(total - croissant.LineTotal, folio.Charges.Single().Amount);
    }
}
