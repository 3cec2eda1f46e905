using System.Reflection;
using System.Text.Json.Nodes;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garvora.Pos.App.Screens;
using Garvora.Pos.App.Session;
using Xunit;
using static Garvora.Tests.Checkout.SheetUi;

namespace Garvora.Tests.Hall;

/// <summary>The hall plan as the shell opens it: a guest's call is answered at the stand-in and a free table starts its ticket.</summary>
public sealed class HallShellTests
{
    [AvaloniaFact]
    public async Task CallIsAnsweredFromTheHallAndAFreeTableStartsItsTicket()
    {
        // The call order is written after sign-in and before the shell opens, so the hall's first
        // load shows the call.
        await using var till = await SignedIn.StartAsync("hall-shell");
        await till.SignInAsync();
        var call = HallJobsTests.PutOrder(till, "o-call", "open", table: "t-2");
        // The guest calls the waiter through the stand-in's route, as the guest's page does.
        using (var http = new HttpClient())
            (await http.PostAsync(till.Url + "/api/orders/o-call/call", new StringContent("{\"locationId\":\"loc-1\"}"))).EnsureSuccessStatusCode();
        var shell = await till.ShellAsync();
        // Polls up to 200 times, about 2 s of delays, for the first logical descendant matching
        // the predicate. It throws TimeoutException with the given label if none appears.
        async Task<Control> Part(Func<Control, bool> match, string what)
        {
            for (var i = 0; i < 200; i++)
            {
                if (till.Window!.GetLogicalDescendants().OfType<Control>().FirstOrDefault(match) is { } found) return found;
                await Task.Delay(10);
                // Headless rendering advances only when ticked, so layout-driven controls appear
                // only through this call.
                AvaloniaHeadlessPlatform.ForceRenderTimerTick();
                Dispatcher.UIThread.RunJobs();
            }
            throw new TimeoutException(what);
        }
        async Task Tap(Func<Control, bool> match, string what)
        {
            // Controls whose peer supports toggling, such as the hall tabs, are toggled. Anything
            // else must support invoke, or the cast throws.
            var peer = ControlAutomationPeer.CreatePeerForElement(await Part(match, what));
            if (peer is IToggleProvider toggle) toggle.Toggle();
            else ((IInvokeProvider)peer).Invoke();
            // Runs the jobs the tap posted, so the next poll sees their effect.
            Dispatcher.UIThread.RunJobs();
        }
        bool Id(Control c, string id) => AutomationProperties.GetAutomationId(c) == id;
        // The predicate ignores the control, so Part serves here as a plain wait until the order
        // screen has a location.
        await Part(_ => shell.Session.Controller.Taking.Value.Location is not null, "location");

        shell.OpenHall();
        await Tap(c => Id(c, "pos-hall-tab-calls"), "calls tab");
        await Tap(c => Id(c, "pos-hall-call-ack-o-call"), "call");
        await Part(_ => File.ReadAllText(call).Contains("\"waiterCallActive\":false"), "call answered at the stand-in");

        // A booking shows on the list at the venue's clock (Moscow), not the computer's.
        var start = DateTimeOffset.UtcNow.Date.AddDays(1).AddHours(16).AddMinutes(30);
        var booking = await shell.Session.Hall.CreateReservationAsync(new Garvora.Orders.Hall.NewReservationInput(
            start.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"), 90, 2, "Анна", null, null, null, null), default);
        await Tap(c => Id(c, "pos-hall-tab-reservations"), "bookings tab");
        Assert.Contains("19:30", AutomationProperties.GetName(await Part(c => Id(c, "pos-hall-rsv-" + booking!.Id), "booking")));

        await Tap(c => Id(c, "pos-hall-tab-scheme"), "plan tab");
        // Table 1's button is matched by automation name "1" within the hall panel, so a "1"
        // elsewhere on screen is not picked.
        await Tap(c => c is Button && AutomationProperties.GetName(c) == "1" && c.GetLogicalAncestors().OfType<HallPanelView>().Any(), "table 1");
        Assert.Equal("t-1", ((PosTaking)shell.Taking!).Controller.Taking.Value.Table?.Id);
        // Picking a table closes the hall panel.
        Assert.Empty(till.Window!.GetLogicalDescendants().OfType<HallPanelView>());
        // In the seed's counter mode the ticket started at the table is a table ticket: its table shows on the order screen.
        await Part(c => Id(c, "pos-table-button") && c.IsVisible, "table button");
    }

    /// <summary>Two open bills of 150 at the stand-in (o-a at table 1, sent to the kitchen; o-b at table 2, parked); o-a is on the order screen.</summary>
    internal static async Task<PosShell> TwoBillsAsync(SignedIn till)
    {
        // TwoBillsAsync signs in itself, so callers pass a started but not signed-in till.
        await till.SignInAsync();
        foreach (var (id, table) in new[] { ("o-a", "t-1"), ("o-b", "t-2") })
        {
            var path = HallJobsTests.PutOrder(till, id, "open", table: table);
            var o = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
            // Each bill gets a total of 150 and one 150 espresso line named after the bill's id,
            // so a line's origin shows in its name.
            o["totalAmount"] = 150;
            o["lines"] = new JsonArray(new JsonObject { ["lineId"] = "l-" + id, ["itemId"] = "it-espresso", ["name"] = id, ["quantity"] = 1, ["itemPrice"] = 150, ["lineTotal"] = 150 });
            // Marking o-a as sent to the kitchen, at its own creation time, makes it the sent bill
            // and leaves o-b parked.
            if (id == "o-a") o["sentToKitchenAt"] = o["createdAt"]!.DeepClone();
            File.WriteAllText(path, o.ToJsonString());
        }
        var shell = await till.ShellAsync();
        var ctl = shell.Session.Controller;
        // Waits until the order monitor lists both bills, because o-a is then opened from that
        // list.
        await UntilAsync(() => ctl.Taking.Value.Location is not null && shell.Session.Monitor.Orders.Orders.Count == 2, "нет счетов");
        ((PosTaking)shell.Taking!).OpenOrder(shell.Session.Monitor.Orders.Orders.Single(o => o.OrderId == "o-a"));
        // The bill counts as open only once it is the target order and no longer loading.
        await UntilAsync(() => ctl.Taking.Value is { TargetOrder.OrderId: "o-a", Loading: false }, "счёт не открылся");
        return shell;
    }

    [AvaloniaFact]
    public async Task BillsMergedIntoTheOneOnScreenShowItsNewTotal()
    {
        await using var till = await SignedIn.StartAsync("merge-shell");
        var shell = await TwoBillsAsync(till);
        var ctl = shell.Session.Controller;

        // The order screen's "merge" command, as its button runs it: the other bill's lines are pulled into this one.
        typeof(OrderTakingView).GetMethod("RunCommand", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(shell.TakingView, ["merge"]);
        var sheet = await UntilAsync(() => Sheet<BillMergePickView>(till.Window!), "лист объединения не открылся");
        Tap(sheet, "pos-merge-pull-o-b");
        // Confirm is polled until enabled, because it becomes usable only after a bill is picked.
        await UntilAsync(() => sheet.GetVisualDescendants().OfType<Button>().Any(b => AutomationProperties.GetAutomationId(b) == "pos-merge-confirm" && b.IsEnabled), "нет подтверждения");
        Tap(sheet, "pos-merge-confirm");
        // 150 + 150 = 300 on o-a, with both lines among its sent lines.
        await UntilAsync(() => ctl.Taking.Value.TargetOrder is { OrderId: "o-a", TotalAmount: 300 } && ctl.Taking.Value.SentLines.Count == 2, "чек показывает старый итог");
    }

    [AvaloniaFact]
    public async Task PrintedBillScannedIntoTheOneOnScreenShowsItsNewTotal()
    {
        await using var till = await SignedIn.StartAsync("scan-merge-shell");
        var shell = await TwoBillsAsync(till);
        var ctl = shell.Session.Controller;
        var host = ((PosTaking)shell.Taking!).Host;
        // «Сохранить» leaves o-a on screen as a sent bill.
        await host.SaveBillAsync(default);

        // o-b's bill code scanned while o-a is on screen; the cashier merges rather than opening it.
        var scan = ((PosTaking)shell.Taking!).HandleScanAsync("o-b");
        Tap(await UntilAsync(() => Sheet<BillMergeAskView>(till.Window!), "нет вопроса об объединении"), "pos-bill-scan-merge");
        await UntilAsync(() => scan.IsCompleted, "скан не дошёл");
        // The merged bill totals 300 and carries two lines.
        Assert.Equal((300.0, 2), (ctl.Taking.Value.TargetOrder?.TotalAmount, ctl.Taking.Value.SentLines.Count));
        // The parked bill's line is not sent on the bill it joined: it stands apart as unsent and «Сохранить» sends it.
        Assert.Equal(["new", null], ctl.Taking.Value.SentLines.Select(l => l.WorkflowStatus));
        await UntilAsync(() => till.Window!.GetLogicalDescendants().OfType<Control>().Where(c => AutomationProperties.GetAutomationId(c) == "pos-draft-sent-block")
            .Select(AutomationProperties.GetName).SequenceEqual(["Отправлено (1)", "Не отправлено: 1"]), "строка отложенного счёта стоит под «Отправлено»");
        // The unsent line makes the bill submittable again.
        Assert.True(Garvora.Pos.Host.TakingScreen.CanSubmit(ctl.Taking.Value));
        await host.SaveBillAsync(default);
        // The whole kitchen ticket file must equal this one ticket, so only o-b's unsent line is
        // printed and o-a's line is not printed again.
        Assert.Equal("KITCHEN #90\n  1 x o-b\n\n", File.ReadAllText(Path.Combine(till.Dir, "cloud", "kitchen-print", "tickets.txt")).ReplaceLineEndings("\n"));
    }

    [AvaloniaFact]
    public async Task WaitlistPartySeatedFromItsSheetStartsTheTicketForThePartysGuests()
    {
        await using var till = await SignedIn.StartAsync("waitlist-shell");
        await till.SignInAsync();
        var shell = await till.ShellAsync();
        var ctl = shell.Session.Controller;
        await UntilAsync(() => ctl.Taking.Value.Location is not null, "точка не выбрана");
        WaitlistView.Open(shell);
        var list = WaitlistView.ControllerFor(shell.Session);
        // Adding waits until the list knows its location and the hall has loaded table codes,
        // which the seat step offers as tables.
        await UntilAsync(() => list.State.Value.LocationId is not null && shell.Session.Hall.State.Value.TableCodes.Count > 0, "очередь не открылась");
        // AddAsync returns whether the party was added.
        Assert.True(await list.AddAsync(list.NewDraft() with { Name = "Борис", PartySize = 3 }, default));
        var sheet = await UntilAsync(() => Sheet<WaitlistView>(till.Window!), "лист очереди не открылся");
        // The party is the only entry, so its id builds the seat and table button ids.
        var id = list.State.Value.File.Entries.Single().Id;
        await UntilAsync(() => sheet.GetVisualDescendants().Any(c => AutomationProperties.GetAutomationId(c) == "pos-waitlist-seat-" + id), "гостя нет в очереди");
        Tap(sheet, "pos-waitlist-seat-" + id);
        // Table buttons are named with the entry id and a suffix. Only enabled ones count as free.
        var table = await UntilAsync(() => sheet.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.IsEnabled
            && AutomationProperties.GetAutomationId(b)?.StartsWith("pos-waitlist-table-" + id + "-") == true), "нет свободного стола");
        Tap(sheet, AutomationProperties.GetAutomationId(table)!);
        // Seating starts a ticket on a table with the party's 3 guests.
        await UntilAsync(() => ctl.Taking.Value is { Table: not null, Guests: 3 }, "чек стола не на всю компанию");
    }
}
