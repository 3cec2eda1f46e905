/*
 * Drives the reservations timeline through the signed-in shell's visual tree in a headless
 * Avalonia window. It waits for the order screen's location, opens the timeline sheet, books table
 * t-1 through the form, moves the booking to t-3 from its card and marks it a no-show. Each step
 * waits on the session's hall state or on controls found by automation id, because the sheet loads
 * and updates asynchronously. A separate repository over the same storage reads the reservations
 * back, so the move is checked in storage as well as in memory.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garvora.Orders.Hall;
using Garvora.Pos.App.Screens;
using Garvora.Pos.App.Session;
using Garvora.Pos.Data;
using Garvora.Pos.Hall.Timeline;
using Xunit;
using static Garvora.Tests.Checkout.SheetUi;

namespace Garvora.Tests.Hall;

/// <summary>The reservations day timeline as the order screen opens it: a booking made from a table's row and moved
/// from its card is what the cloud stand-in keeps.</summary>
public sealed class TimelineShellTests
{
    [AvaloniaFact]
    public async Task BookingMadeFromATablesRowAndMovedFromItsCardIsStoredAtTheStandIn()
    {
        await using var till = await SignedIn.StartAsync("timeline");
        await till.SignInAsync();
        var shell = await till.ShellAsync();
        // The timeline is opened only once the order controller has a location, so the booking
        // below is made for that location.
        await UntilAsync(() => shell.Session.Controller.Taking.Value.Location is not null, "нет точки у экрана заказа");
        // Uses the same storage and sessions as the shell, and below it checks what was written to
        // storage rather than what the hall state holds.
        var stored = new ReservationsRepository(shell.Session.Storage, shell.Session.Auth.Sessions);

        TableTimelineView.Open(shell, (PosTaking?)shell.Taking);
        var sheet = await UntilAsync(() => Sheet<TableTimelineView>(till.Window!), "таймлайн не открылся");
        // Table rows arrive after the sheet opens, so the new-booking button for t-1 is awaited
        // before it is tapped.
        await UntilAsync(() => sheet.GetVisualDescendants().OfType<Button>().Any(b => AutomationProperties.GetAutomationId(b) == "pos-timeline-new-t-1"), "нет столов");
        Tap(sheet, "pos-timeline-new-t-1");
        Part<TextBox>(sheet, "pos-timeline-form-time").Text = "20:00";
        Part<TextBox>(sheet, "pos-timeline-form-name").Text = "Анна";
        Tap(sheet, "pos-timeline-form-submit");
        // SingleOrDefault yields null until the booking appears, which keeps UntilAsync polling; a
        // second reservation would make it throw instead.
        var booking = await UntilAsync(() => shell.Session.Hall.State.Value.Reservations.SingleOrDefault(), "бронь не создана");
        // Party size was never typed, so 2 is the value the form submits by default.
        Assert.Equal(("t-1", "Анна", 2), (booking.CodeId, booking.Name, booking.PartySize));
        // The stored start is shown again in the location's time zone, so the typed 20:00 must
        // come back as 20:00 there and not in the test machine's zone.
        Assert.Equal("20:00", ReservationTimeline.Clock(HallLogic.ParseIsoMillis(booking.Start)!.Value,
            ReservationTimeline.ZoneOf(shell.Session.CurrentLocation)));

        // The bar opens its card; the card's table pick moves the booking.
        var bar = await UntilAsync(() => sheet.GetVisualDescendants().OfType<Border>()
            .FirstOrDefault(b => AutomationProperties.GetAutomationId(b) == "pos-timeline-bar-" + booking.Id), "нет полосы брони");
        // A left-button release raised directly on the bar acts as a click; Pointer.GetNextFreeId
        // gives a pointer id no other pointer uses.
        bar.RaiseEvent(new PointerReleasedEventArgs(bar, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true), till.Window!, new Point(), 0,
            new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.LeftButtonReleased), KeyModifiers.None, MouseButton.Left));
        // Runs the queued dispatcher work so the card opened by the release is built before the
        // test looks for it.
        Dispatcher.UIThread.RunJobs();
        var pick = await UntilAsync(() => sheet.GetVisualDescendants().OfType<ComboBox>()
            .FirstOrDefault(c => AutomationProperties.GetAutomationId(c) == "pos-timeline-card-table-" + booking.Id), "карточка брони не открылась");
        // The item is found by the TableCode in its Tag, and setting SelectedItem is what moves
        // the booking.
        pick.SelectedItem = pick.Items.OfType<ComboBoxItem>().Single(i => (i.Tag as TableCode)?.Id == "t-3");
        await UntilAsync(() => shell.Session.Hall.State.Value.Reservations.Single().CodeId == "t-3", "бронь не пересажена");
        // Storage for loc-1 holds exactly one reservation, now on t-3, so the move replaced the
        // record rather than adding a second one.
        Assert.Equal(("t-3", "Анна"), (await stored.FetchReservationsAsync("loc-1", default)).Select(r => (r.CodeId, r.Name)).Single());

        // A guest who did not come: the card says so in words.
        Assert.True(await shell.Session.Hall.NoShowReservationAsync(shell.Session.Hall.State.Value.Reservations.Single(), default));
        // The card's status text must equal the app's localized no-show string.
        await UntilAsync(() => sheet.GetVisualDescendants().OfType<TextBlock>().Any(t => AutomationProperties.GetAutomationId(t) == "pos-timeline-card-status-" + booking.Id
            && t.Text == Garvora.Pos.App.Strings.PosAppStrings.PosHallRsvStatusNoShow), "статус брони не словами");
    }
}
