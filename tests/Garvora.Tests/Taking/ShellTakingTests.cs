/*
 * Drives a signed-in till's Avalonia shell headlessly to check order taking end to end. Each test
 * starts its own till with `SignedIn.StartAsync`, gets a ready shell from `ShellAsync`, and then
 * acts on it in one of a few ways: taps through `TapAsync`, keystrokes and pointer input sent to
 * the window, scans pushed through a `Wedge` attached to the shell's scan hub, or direct calls on
 * session models. The results are read back from the controller's taking state, flash messages,
 * on-screen text found by automation id, or JSON files the till writes under its directory.
 * `UntilAsync` is the shared wait: it polls a condition while pumping the UI dispatcher, so UI
 * work queued by a step runs before the next check.
 */
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garvora.BridgeStandIn;
using Garvora.Scan;
using Garvora.Pos.App.Screens;
using Garvora.Pos.App.Session;
using Garvora.Pos.Money;
using Garvora.Pos.Scan;
using Xunit;

namespace Garvora.Tests.Taking;

/// <summary>Order taking as the signed-in till's shell runs it: keys tapped on the screen, codes typed by a wedge reader.</summary>
public sealed class ShellTakingTests
{
    /// <summary>
    /// Checks the condition before each wait, so a condition that is already true returns at once.
    /// Otherwise it polls up to 1000 times at 10 ms, about 10 s plus job time. The final assert
    /// makes a timeout fail the test instead of returning quietly.
    /// </summary>
    internal static async Task UntilAsync(Func<bool> done)
    {
        for (var i = 0; i < 1000 && !done(); i++)
        {
            await Task.Delay(10);
            // Runs the jobs queued on the UI dispatcher between checks, so bindings and posted
            // handlers triggered by the last step get applied before the condition is read again.
            Dispatcher.UIThread.RunJobs();
        }
        Assert.True(done());
    }

    /// <summary>
    /// Searches only the window's current visual tree and returns the first control carrying the
    /// automation id, or null. Where several controls could share an id, callers count them instead
    /// of relying on which one comes first.
    /// </summary>
    internal static Control? Find(PosShell shell, string id) =>
        shell.Window.GetVisualDescendants().OfType<Control>().FirstOrDefault(c => AutomationProperties.GetAutomationId(c) == id);

    /// <summary>A tap on the control with the id once the screen shows it.</summary>
    internal static async Task TapAsync(PosShell shell, string id)
    {
        // Waits for the control to exist, then looks it up again rather than keeping a reference,
        // because the screen may have redrawn it in between.
        await UntilAsync(() => Find(shell, id) is not null);
        // Raises Click directly on the control, with no pointer and no focus change. A test that
        // needs the focus to move does a real mouse press instead.
        Find(shell, id)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // One pump so the click handler's posted work starts before the caller's next step.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The signed-in till's shell with its menu drawn and the bridge install prompt put off for later: with no
    /// bridge it comes 4 s after the shell loads, and would otherwise take the focus in the middle of the test.</summary>
    internal static async Task<PosShell> ShellAsync(SignedIn till, string email = "cashier@example.test")
    {
        // The email picks the role the till signs in as. Manager tests pass their own email,
        // because commands such as the stop list or price check are used under it.
        await till.SignInAsync(email);
        var shell = await till.ShellAsync();
        // The croissant tile serves as the sign that the menu has been drawn.
        await UntilAsync(() => Find(shell, "pos-tile-it-croissant") is not null);
        // Unlike `UntilAsync`, this wait has no assert: the install prompt is waited for for about
        // 10 s but may never come, and its absence is not a failure.
        for (var i = 0; i < 1000 && Find(shell, "pos-bridge-install-later") is null; i++)
        {
            await Task.Delay(10);
            Dispatcher.UIThread.RunJobs();
        }
        if (Find(shell, "pos-bridge-install-later") is not null) await TapAsync(shell, "pos-bridge-install-later");
        // Returns only once no sheet is open, so the first tap of a test lands on the bare order
        // screen.
        await UntilAsync(() => !shell.HasSheets);
        return shell;
    }

    [AvaloniaFact]
    public async Task OrderScreenSwitchedToAnotherLocationWhileTheCloudIsDownComesToRest()
    {
        await using var till = await SignedIn.StartAsync("shell-offline-switch");
        var shell = await ShellAsync(till, "manager@example.test");
        // The chip is seen drawn for the first location before the cloud stops, so the later
        // stability loop starts from a known screen.
        await UntilAsync(() => Find(shell, "pos-chip-shift-tasks") is not null);
        await till.StopCloudAsync();
        // The switch must still be offered to the manager with the cloud down. Otherwise
        // `ChooseLocation` would test nothing.
        Assert.True(shell.Session.OfferLocationSwitch());
        shell.Session.ChooseLocation("loc-2");

        // Each render draws the shift tasks chip anew; with no board for the new location it has to stay the same
        // one for 200 ms (its board is asked for once, not on every render).
        var (chip, same) = (default(Control), 0);
        // `same` counts consecutive polls that find the very same chip instance, and a null or a
        // new instance resets it to 0. For example, if one instance is found at polls 5 through
        // 24, `same` reaches 20 at poll 24 and the loop ends. If the chip is redrawn every render,
        // it never reaches 20 within the 300 polls.
        for (var i = 0; i < 300 && same < 20; i++)
        {
            await Task.Delay(10);
            var now = Find(shell, "pos-chip-shift-tasks");
            same = now is not null && now == chip ? same + 1 : 0;
            chip = now;
        }
        Assert.Equal(20, same);
    }

    [AvaloniaFact]
    public async Task GiftReceiptAndGiftCardLoadOpenFromTheTicketMenu()
    {
        await using var till = await SignedIn.StartAsync("shell-gift-menu");
        var shell = await ShellAsync(till);

        // The gift receipt sits behind the ticket's More command. Its sheet is closed before the
        // menu's More is opened, so only one sheet is open at a time.
        await TapAsync(shell, "pos-cmd-ticket-more");
        await TapAsync(shell, "pos-cmd-gift-receipt");
        await TapAsync(shell, "pos-gift-receipt-close");
        // The seed places the gift card load in the menu's More, so it joins no other zone.
        await TapAsync(shell, "pos-cmd-menu-more");
        await TapAsync(shell, "pos-cmd-gift-card-load");
        // The gift card load sheet's check control appearing is this test's whole assertion.
        await UntilAsync(() => Find(shell, "pos-giftcard-load-check") is not null);
    }

    [AvaloniaFact]
    public async Task QrPayAndPayLinkOfATicketNotYetSavedSaySoInsteadOfDoingNothing()
    {
        await using var till = await SignedIn.StartAsync("shell-online-unsaved");
        var shell = await ShellAsync(till);

        // One unsent line is added so that the ticket has new positions but no saved order.
        await TapAsync(shell, "pos-tile-it-croissant");
        await TapAsync(shell, "pos-cmd-qr-pay");
        // Read right after the tap with no wait: the QR command sets its flash during the click or
        // the single pump after it. The pay link and split commands below reach their messages
        // later, so they are waited for.
        Assert.Equal("Сначала отправьте новые позиции.", shell.Session.Flash.Value);
        await TapAsync(shell, "pos-cmd-ticket-more");
        await TapAsync(shell, "pos-cmd-pay-link-send");
        // Each command gives its own message: the pay link asks for the order to be saved, and the
        // split asks for it to be sent.
        await UntilAsync(() => shell.Session.Flash.Value == "Сначала сохраните заказ.");
        await TapAsync(shell, "pos-cmd-ticket-more");
        await TapAsync(shell, "pos-cmd-split-bill");
        await UntilAsync(() => shell.Session.Flash.Value == "Сначала отправьте заказ.");
    }

    [AvaloniaFact]
    public async Task PrecheckOfANewLineSavesTheBillToTheKitchenAndQueuesThePaperWithoutABridge()
    {
        await using var till = await SignedIn.StartAsync("shell-precheck");
        var shell = await ShellAsync(till);
        var ctl = shell.Session.Controller;

        await TapAsync(shell, "pos-tile-it-croissant");
        // Exactly one line, from the tapped tile, before the precheck. This pins what the precheck
        // has to save.
        Assert.Equal("it-croissant", Assert.Single(ctl.Taking.Value.Lines).ItemId);
        await TapAsync(shell, "pos-cmd-precheck");

        // With no bridge paired, the printout cannot go out, so it lands as exactly one entry in
        // the session's print failures. Reaching 1 marks the precheck as finished.
        await UntilAsync(() => shell.Session.PrintFailures.Count == 1);
        var order = ctl.Taking.Value.TargetOrder!;
        // The saved order is read from the till's local cloud bucket, at
        // orders/loc-1/<orderId>.json, using the order id the taking state now targets.
        var stored = JsonNode.Parse(File.ReadAllText(Path.Combine(till.Dir, "cloud", "buckets", "garvora-orders", "orders", "loc-1", order.OrderId + ".json")))!;
        Assert.NotNull(stored["sentToKitchenAt"]);
        // The line has moved from the new lines to the sent lines with workflow status new, which
        // shows the precheck also sent the bill to the kitchen.
        Assert.Equal("new", Assert.Single(ctl.Taking.Value.SentLines).WorkflowStatus);
        // The queued paper's text has to name the dish, so the failure entry holds the precheck
        // document and not an empty one.
        Assert.Contains("Круассан", shell.Session.PrintFailures.Entries.Single().Document.ToText());
    }

    [AvaloniaFact]
    public async Task WedgeScanAddsTheItemOfItsBarcodeAndTheSerialModalGivesTheLineItsNumber()
    {
        await using var till = await SignedIn.StartAsync("shell-scan");
        var shell = await ShellAsync(till);
        var ctl = shell.Session.Controller;

        // The wedge's scan as the shell's scan hub receives it (keystroke timing is 003's own tests').
        var wedge = new Wedge();
        // `Attach` hands the wedge the hub's callback, which the wedge keeps in `Sink`. Calling
        // `Sink` then delivers a scan exactly as the hub would receive it from a reader.
        shell.Scans.Attach(wedge);
        wedge.Sink!(new ScanEvent("4600000000011", ScanSource.HidWedge, 0));
        await UntilAsync(() => ctl.Taking.Value.Lines.Count == 1);
        // The code used here is expected to resolve to the espresso item. The same code is reused
        // with the same expectation in later tests.
        Assert.Equal("it-espresso", ctl.Taking.Value.Lines[0].ItemId);

        // Tapping the grinder opens the serial modal instead of adding a plain line.
        await TapAsync(shell, "pos-tile-it-grinder");
        await UntilAsync(() => Find(shell, "pos-serial-input") is TextBox);
        ((TextBox)Find(shell, "pos-serial-input")!).Text = "SN-0042";
        await TapAsync(shell, "pos-serial-save");
        await UntilAsync(() => ctl.Taking.Value.Lines.Any(l => l.SerialNumber == "SN-0042"));
        // `Single` over the lines with a serial checks that only the grinder's line got the number
        // and the scanned espresso line did not.
        Assert.Equal("it-grinder", ctl.Taking.Value.Lines.Single(l => l.SerialNumber is not null).ItemId);
    }

    [AvaloniaFact]
    public async Task UnknownCodeBoundToAnItemWithASheetOpensItOnAddToTicket()
    {
        await using var till = await SignedIn.StartAsync("shell-bind-add");
        var shell = await ShellAsync(till);
        var ctl = shell.Session.Controller;
        var wedge = new Wedge();
        shell.Scans.Attach(wedge);
        // Scanning a code the catalog does not know opens the bind sheet. The search then narrows
        // the item list, one item is chosen, and the binding is confirmed. Confirming asks for a
        // PIN approval, and only after it does the Add button put the item on the ticket.
        async Task BindAndAddAsync(string code, string search)
        {
            wedge.Sink!(new ScanEvent(code, ScanSource.HidWedge, 0));
            await UntilAsync(() => Find(shell, "pos-bind-barcode-search") is TextBox);
            ((TextBox)Find(shell, "pos-bind-barcode-search")!).Text = search;
            // Waits until exactly one item row matches the search, so the tap below can only hit
            // the intended item, since `Find` would take the first of several.
            await UntilAsync(() => shell.Window.GetVisualDescendants().Count(c => AutomationProperties.GetAutomationId(c) == "pos-bind-barcode-item") == 1);
            await TapAsync(shell, "pos-bind-barcode-item");
            await TapAsync(shell, "pos-bind-barcode-confirm");
            await ApproveAsync(shell);
            await TapAsync(shell, "pos-bind-barcode-add");
        }

        await BindAndAddAsync("4607001234561", "лат");
        await UntilAsync(() => shell.Window.GetVisualDescendants().OfType<ItemOptionsView>().Any());
        var sheet = shell.Window.GetVisualDescendants().OfType<ItemOptionsView>().Single();
        // Checks the size option whose accessible name starts with "L ". The line total of 280
        // asserted next is the item's price with that option.
        sheet.GetVisualDescendants().OfType<RadioButton>().First(r => AutomationProperties.GetName(r)!.StartsWith("L ")).IsChecked = true;
        await TapAsync(shell, "item-add");
        Assert.Equal(("it-latte", 280d), (Assert.Single(ctl.Taking.Value.Lines).ItemId, ctl.Taking.Value.Lines[0].LineTotal));

        await BindAndAddAsync("4607001234578", "конф");
        // The second code is bound to an item sold by weight. Adding it opens the manual weigh
        // sheet instead of the options sheet, and the typed 0.4 becomes the line's quantity.
        await UntilAsync(() => Find(shell, "pos-weigh-manual-input") is TextBox);
        ((TextBox)Find(shell, "pos-weigh-manual-input")!).Text = "0.4";
        await TapAsync(shell, "pos-weigh-manual-confirm-btn");
        await UntilAsync(() => ctl.Taking.Value.Lines.Any(l => l is { ItemId: "it-candy", Quantity: 0.4 }));
    }

    [AvaloniaFact]
    public async Task ScanInThePriceCheckShowsTheSkuVariantAndAddsNothing()
    {
        await using var till = await SignedIn.StartAsync("shell-price-check-scan");
        var shell = await ShellAsync(till, "manager@example.test");
        var wedge = new Wedge();
        shell.Scans.Attach(wedge);
        await TapAsync(shell, "pos-cmd-menu-more");
        await TapAsync(shell, "pos-cmd-price-check");
        // The price check's input being shown is the condition: from then on, a scan is meant for
        // the price check and not for the ticket.
        await UntilAsync(() => Find(shell, "pos-price-check-input") is TextBox);

        wedge.Sink!(new ScanEvent("4600000000059", ScanSource.HidWedge, 0));
        await UntilAsync(() => Find(shell, "pos-price-check-item-it-mug") is not null);
        // The mug's row must show 550 in one of its text blocks, and the ticket stays empty: a
        // price check adds nothing.
        Assert.Contains(Find(shell, "pos-price-check-item-it-mug")!.GetVisualDescendants().OfType<TextBlock>(), b => b.Text!.Contains("550"));
        Assert.Empty(shell.Session.Controller.Taking.Value.Lines);
    }

    [AvaloniaFact]
    public async Task ReadersEnterInTheSearchBoxEndsTheScanAndSendsNothing()
    {
        await using var till = await SignedIn.StartAsync("shell-scan-enter");
        var shell = await ShellAsync(till);
        var ctl = shell.Session.Controller;
        await TapAsync(shell, "pos-tile-it-croissant");
        await TapAsync(shell, "pos-tile-it-espresso");
        // Focus goes to the search box, where a reader's Enter could otherwise be taken as a
        // search or a submit.
        Find(shell, "pos-search")!.Focus();
        // Sums quantities instead of counting lines, so the check holds whether a repeated
        // espresso increases a line's quantity or adds a new line.
        double Espressos() => ctl.Taking.Value.Lines.Where(l => l.ItemId == "it-espresso").Sum(l => l.Quantity);

        // The symbol goes straight to the box, with no run of the dispatcher before its Enter: a loaded machine would
        // otherwise let the reader's pause end the scan there and its Enter come too late to be the scan's.
        Find(shell, "pos-search")!.RaiseEvent(new TextInputEventArgs { RoutedEvent = InputElement.TextInputEvent, Text = "4600000000011" });
        shell.Window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        // One espresso came from the tap, so reaching 2 means the typed code was taken as a scan
        // and added one more.
        await UntilAsync(() => Espressos() == 2);
        // About 200 ms more of pumping, so any late effect of the Enter, such as a second add or a
        // send, would have had time to show.
        for (var i = 0; i < 20; i++) { await Task.Delay(10); Dispatcher.UIThread.RunJobs(); }

        Assert.Equal(2, Espressos());
        Assert.Contains(ctl.Taking.Value.Lines, l => l.ItemId == "it-croissant");
        // No target order and no orders folder in the bucket means the Enter sent nothing to the
        // cloud.
        Assert.Null(ctl.Taking.Value.TargetOrder);
        Assert.False(Directory.Exists(Path.Combine(till.Dir, "cloud", "buckets", "garvora-orders", "orders")));
    }

    [AvaloniaFact]
    public async Task WedgeScanRightAfterACategoryTapOrADialogAddsTheItem()
    {
        await using var till = await SignedIn.StartAsync("shell-scan-after-tap");
        var shell = await ShellAsync(till);
        var ctl = shell.Session.Controller;
        async Task ScanAsync(int lines)
        {
            // Types into whatever holds the focus, as a reader would. `lines` is the expected
            // total quantity after this scan: 1 after the first scan, 2 after the second.
            shell.Window.KeyTextInput("4600000000011");
            shell.Window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            await UntilAsync(() => ctl.Taking.Value.Lines.Sum(l => l.Quantity) == lines);
        }

        // A real tap: the chip takes the focus, and the strip is drawn anew without it.
        var chip = Find(shell, "pos-cat-cat-coffee")!;
        // The chip's centre, converted to window coordinates. A real press and release moves the
        // focus to the chip, which a raised Click does not.
        var at = chip.TranslatePoint(new Point(chip.Bounds.Width / 2, chip.Bounds.Height / 2), shell.Window)!.Value;
        shell.Window.MouseDown(at, MouseButton.Left);
        shell.Window.MouseUp(at, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        await ScanAsync(1);

        // With a line on the ticket, starting a new order asks whether to discard it. Cancelling
        // keeps the order and closes the dialog, and the next scan must still reach the ticket.
        await TapAsync(shell, "pos-cmd-new-order");
        await UntilAsync(() => Find(shell, "pos-menu-discard-cancel") is not null);
        await TapAsync(shell, "pos-menu-discard-cancel");
        await ScanAsync(2);
    }

    [AvaloniaFact]
    public async Task BadgeReadersReturnSubmitsThePinPadOverItsFocusedCloseButton()
    {
        await using var till = await SignedIn.StartAsync("shell-pin-return");
        var shell = await ShellAsync(till);
        // The bridge offer, 4 s after sign-in, would come up over the pad.
        for (var i = 0; i < 500 && Find(shell, "pos-bridge-install-later") is null; i++) { await Task.Delay(10); Dispatcher.UIThread.RunJobs(); }
        if (Find(shell, "pos-bridge-install-later") is not null) await TapAsync(shell, "pos-bridge-install-later");
        await UntilAsync(() => !shell.HasSheets);

        // Not awaited yet: the request stays pending until a PIN is submitted on the pad it opens.
        var approval = shell.Models.Operator.RequestApprovalAsync(ApprovalKind.VoidLine);
        // Waits until the keyboard focus is a button inside the PIN pad, so the Enter below goes
        // to a focused button and not to the pad's field.
        await UntilAsync(() => shell.Window.FocusManager?.GetFocusedElement() is Button b && b.FindAncestorOfType<PinPadView>() is not null);
        shell.Window.KeyTextInput("1111");
        shell.Window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);

        await UntilAsync(() => approval.IsCompleted);
        // A non-null result means the PIN sent through the window's focus was accepted.
        Assert.NotNull(await approval);
    }

    [AvaloniaFact]
    public async Task TheQuickMenuEditorShowsTheRowsOfTheTabTapped()
    {
        await using var till = await SignedIn.StartAsync("shell-qm-tabs");
        // Writes two quick menu tabs, one item each, into the location's POS settings before the
        // shell starts, so the shell loads them.
        var view = JsonNode.Parse(File.ReadAllText(Data(till, "users/own-1/locations/loc-1/pos-settings.json")))!;
        view["quickMenu"] = new JsonArray(new JsonArray("it-espresso"), new JsonArray("it-latte"));
        File.WriteAllText(Data(till, "users/own-1/locations/loc-1/pos-settings.json"), view.ToJsonString());
        var shell = await ShellAsync(till, "manager@example.test");
        Garvora.Tests.Stored.ShellSaleTests.RunCommand(shell, "quickMenuEdit");
        // All text of the quick menu list, joined, so the row names can be checked with
        // `Contains`.
        string Rows() => string.Join(" ", Find(shell, "pos-qm-list")!.GetVisualDescendants().OfType<TextBlock>().Select(b => b.Text));
        await UntilAsync(() => Find(shell, "pos-qm-list") is not null && Rows().Contains("Эспрессо"));
        await TapAsync(shell, "pos-qm-tab-2");
        await UntilAsync(() => Rows().Contains("Латте"));
        // After switching to tab 2, the first tab's item must be gone, so the list has been
        // replaced and not appended to.
        Assert.DoesNotContain("Эспрессо", Rows());
    }

    [AvaloniaFact]
    public async Task ScanInTheSkuPickerPicksThatSku()
    {
        await using var till = await SignedIn.StartAsync("shell-sku-scan");
        var view = JsonNode.Parse(File.ReadAllText(Data(till, "users/own-1/locations/loc-1/pos-settings.json")))!;
        // `skuPickOnTap` makes a tap on an item with variants open the SKU picker. The products
        // file gives the croissant two variants, each with its own barcode.
        view["menuExtras"] = new JsonObject { ["skuPickOnTap"] = true };
        File.WriteAllText(Data(till, "users/own-1/locations/loc-1/pos-settings.json"), view.ToJsonString());
        File.WriteAllText(Data(till, "users/own-1/products.json"), """
            {"products":[{"itemId":"it-croissant","name":"Круассан","variants":[
              {"id":"sku-plain","label":"Классический","price":180,"barcode":"4600000000301"},
              {"id":"sku-choc","label":"Шоколадный","price":210,"barcode":"4600000000318"}]}]}
            """);
        var shell = await ShellAsync(till);
        var ctl = shell.Session.Controller;

        await TapAsync(shell, "pos-tile-it-croissant");
        await UntilAsync(() => Find(shell, "pos-sku-choice-sku-choc") is not null);
        // The second variant's barcode is typed while the picker is open. The picker must take it
        // as the choice and add one line with that variant.
        shell.Window.KeyTextInput("4600000000318");
        shell.Window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);

        await UntilAsync(() => ctl.Taking.Value.Lines.Count == 1);
        Assert.Equal("sku-choc", ctl.Taking.Value.Lines[0].VariantId);
    }

    [AvaloniaFact]
    public async Task ManagerStopsAnItemFromTheStopListAndTheLocationsStopListKeepsIt()
    {
        await using var till = await SignedIn.StartAsync("shell-stop");
        var shell = await ShellAsync(till, "manager@example.test");
        var ctl = shell.Session.Controller;

        await TapAsync(shell, "pos-cmd-menu-more");
        await TapAsync(shell, "pos-cmd-stop-list");
        // Stops the croissant from the manager's stop list sheet.
        await TapAsync(shell, "pos-stop-one-it-croissant");

        // The taking state's menu shows the stop flag, so the screen picked the change up without
        // a reload.
        await UntilAsync(() => ctl.Taking.Value.Categories.SelectMany(c => c.Items).Single(i => i.Id == "it-croissant").Stoplist);
        var stops = File.ReadAllText(Path.Combine(till.Dir, "cloud", "buckets", "garvora-data", Garvora.Pos.Catalog.PosItemStop.PathOf("own-1", "loc-1")));
        // The stop file at `PathOf` for the owner and location is read back, and at the current
        // time it must list exactly the croissant.
        Assert.Equal(["it-croissant"], Garvora.Pos.Catalog.PosItemStop.StoppedNow(stops, DateTimeOffset.UtcNow).ToList());
    }

    [AvaloniaFact]
    public async Task StoppedItemIsRefusedByAScanBeforeTheMenuReloads()
    {
        await using var till = await SignedIn.StartAsync("shell-stop-scan");
        var shell = await ShellAsync(till, "manager@example.test");
        var ctl = shell.Session.Controller;

        await TapAsync(shell, "pos-cmd-menu-more");
        await TapAsync(shell, "pos-cmd-stop-list");
        await TapAsync(shell, "pos-stop-one-it-espresso");
        await UntilAsync(() => ctl.Taking.Value.Categories.SelectMany(c => c.Items).Single(i => i.Id == "it-espresso").Stoplist);

        // Calls the taking's scan handler directly to get its feedback. The stopped item gives a
        // warning tone and adds no line.
        var fb = await ((PosTaking)shell.Taking!).HandleScanAsync("4600000000011");
        Assert.Equal(ScanTone.Warning, fb.Tone);
        Assert.Empty(ctl.Taking.Value.Lines);

        // A stopped item's SKU barcode is refused as its code is, and adds its variant once the item is back in sale.
        await UntilAsync(() => Find(shell, "pos-stop-one-it-mug") is { IsEffectivelyEnabled: true });
        await TapAsync(shell, "pos-stop-one-it-mug");
        await UntilAsync(() => ctl.Taking.Value.Categories.SelectMany(c => c.Items).Single(i => i.Id == "it-mug").Stoplist);
        fb = await ((PosTaking)shell.Taking!).HandleScanAsync("4600000000042");
        // The feedback names the item as stopped, and this comes from the variant's barcode and
        // not from the item's own code.
        Assert.Equal(("Кружка: в стопе", ScanTone.Warning), (fb.Text, fb.Tone));
        Assert.Empty(ctl.Taking.Value.Lines);
        await UntilAsync(() => Find(shell, "pos-stop-return-it-mug") is { IsEffectivelyEnabled: true });
        await TapAsync(shell, "pos-stop-return-it-mug");
        await UntilAsync(() => !ctl.Taking.Value.Categories.SelectMany(c => c.Items).Single(i => i.Id == "it-mug").Stoplist);
        // After the item is returned to sale, the same code adds a line for its black variant.
        await ((PosTaking)shell.Taking!).HandleScanAsync("4600000000042");
        Assert.Equal("mug-black", Assert.Single(ctl.Taking.Value.Lines).VariantId);
    }

    [AvaloniaFact]
    public async Task WedgeTypingIntoTheSerialModalSavesTheLinesNumber()
    {
        await using var till = await SignedIn.StartAsync("shell-serial-wedge");
        var shell = await ShellAsync(till);
        var ctl = shell.Session.Controller;

        await TapAsync(shell, "pos-tile-it-grinder");
        // Waits for the serial field to have keyboard focus, so the keystrokes sent to the window
        // land in it.
        await UntilAsync(() => Find(shell, "pos-serial-input") is TextBox { IsFocused: true });
        // The wedge types as a keyboard: the symbol's characters, then Enter.
        shell.Window.KeyTextInput("SN-0042");
        shell.Window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        await UntilAsync(() => ctl.Taking.Value.Lines.Any(l => l.SerialNumber == "SN-0042"));
    }

    [AvaloniaFact]
    public async Task WeighSheetsAutoChipIsSavedAndASteadyWeightConfirmsItself()
    {
        await using var till = await SignedIn.StartAsync("shell-weigh-auto");
        await using var bridge = new BridgeStandIn.BridgeStandIn(new BridgeOptions { Port = 0, DataDir = Path.Combine(till.Dir, "bridge"), WeightGrams = 250 });
        await bridge.StartAsync();
        // The chip's setting is the device's own, under XDG_CONFIG_HOME: a temp dir, nothing real.
        var was = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(till.Dir, "config"));
        try
        {
            var shell = await ShellAsync(till);
            await shell.Session.Bridge.StartPairAsync("127.0.0.1", bridge.Port, bridge.Pin);
            await shell.Session.Bridge.ConfirmAsync(true);
            var ctl = shell.Session.Controller;
            // Opens the weighed item's options through the controller directly, with no tile tap.
            ctl.OpenItemOptions(ctl.MenuItem("it-candy")!);
            await UntilAsync(() => Find(shell, "pos-weigh-auto-toggle") is not null);
            ((IToggleProvider)ControlAutomationPeer.CreatePeerForElement(Find(shell, "pos-weigh-auto-toggle")!)).Toggle();
            // The setting is saved as "1" in the device's own config folder under the temporary
            // config home.
            Assert.Equal("1", File.ReadAllText(Path.Combine(till.Dir, "config", "garvora-pos", "weigh-auto")));
            // 250 g becomes a quantity of 0.25, so the steady weight added the line on its own
            // with no confirm tap.
            await UntilAsync(() => ctl.Taking.Value.Lines.Any(l => l is { ItemId: "it-candy", Quantity: 0.25 }));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", was);
        }
    }

    /// <summary>The PIN pad's approval by the manager's PIN.</summary>
    private static async Task ApproveAsync(PosShell shell, string pin = "1111")
    {
        // Waits until the operator's pad has a pending request. Digits are entered one call at a
        // time and then submitted, as taps on the pad would be.
        await UntilAsync(() => shell.Models.Operator.Pad.Value.Request is not null);
        foreach (var d in pin) shell.Models.Operator.Digit(d);
        await shell.Models.Operator.SubmitAsync();
    }

    /// <summary>
    /// Path of a key in the till's local data bucket. Tests rewrite seed files there before
    /// `ShellAsync`, so the shell starts from the edited data.
    /// </summary>
    private static string Data(SignedIn till, string key) => Path.Combine(till.Dir, "cloud", "buckets", "garvora-data", key);

    [AvaloniaFact]
    public async Task ItemEditedFromItsDishCardIsSavedToTheMenuAndShownAfterTheManagersPin()
    {
        // In the English UI its refusals are English too.
        var language = Garvora.UI.Localization.GarvoraLanguage.Override;
        // The current override is kept so it can be set back after the English error message has
        // been checked.
        Garvora.UI.Localization.GarvoraLanguage.SetOverride("en");
        await using var till = await SignedIn.StartAsync("shell-item-edit");
        var shell = await ShellAsync(till);
        var ctl = shell.Session.Controller;

        // The Apps key on the tile opens the dish card, where the edit command is found.
        Find(shell, "pos-tile-it-croissant")!.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Apps });
        await TapAsync(shell, "pos-dish-edit");
        // The PIN pad says what the PIN is for.
        await UntilAsync(() => shell.Window.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == Garvora.Pos.App.Strings.PosAppStrings.ServiceItemEditPinHint("Круассан")));
        await ApproveAsync(shell);
        await UntilAsync(() => Find(shell, "pos-item-edit-price") is TextBox);
        ((TextBox)Find(shell, "pos-item-edit-price")!).Text = "abc";
        await TapAsync(shell, "pos-item-edit-save");
        await UntilAsync(() => Find(shell, "pos-item-edit-error") is not null);
        Assert.Equal("The price is a number not below zero", Avalonia.Automation.AutomationProperties.GetName(Find(shell, "pos-item-edit-error")!));
        Garvora.UI.Localization.GarvoraLanguage.SetOverride(language);
        ((TextBox)Find(shell, "pos-item-edit-name")!).Text = "Круассан с маслом";
        ((TextBox)Find(shell, "pos-item-edit-price")!).Text = "195,5";
        await TapAsync(shell, "pos-item-edit-save");

        await UntilAsync(() => ctl.Taking.Value.Categories.SelectMany(c => c.Items).Single(i => i.Id == "it-croissant").Price == 195.5);
        Assert.Equal("Круассан с маслом", ctl.MenuItem("it-croissant")!.Name);
        // The saved menu file must carry the new price and name for the croissant, not only the
        // screen.
        var stored = JsonNode.Parse(File.ReadAllText(Data(till, "users/own-1/locations/loc-1/menu.json")))!["items"]!.AsArray()
            .Single(i => (string?)i!["id"] == "it-croissant")!;
        Assert.Equal(195.5, (double)stored["price"]!);
        Assert.Equal("Круассан с маслом", (string?)stored["name"]);
    }

    /// <summary>A price typed with a point keeps it (read as digits only, 175.5 was saved as 1755); a waiting party's
    /// size, a whole number, stays whole.</summary>
    [AvaloniaFact]
    public async Task APriceTypedWithAPointKeepsItAndAWaitingPartysSizeStaysWhole()
    {
        await using var till = await SignedIn.StartAsync("shell-typed-point");
        var shell = await ShellAsync(till);
        WaitlistView.Open(shell);
        await TapAsync(shell, "pos-waitlist-add");
        // The party size field drops the point: typing 1.5 leaves 15.
        Assert.Equal("15", await TypeAsync(shell, "pos-waitlist-form-party", "1.5"));
        shell.CloseAll<WaitlistView>();

        Find(shell, "pos-tile-it-croissant")!.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Apps });
        await TapAsync(shell, "pos-dish-edit");
        await ApproveAsync(shell);
        // The same key-by-key typing into a price field keeps the point, and 175.5 is saved as
        // 175.5.
        await TypeAsync(shell, "pos-item-edit-price", "175.5");
        await TapAsync(shell, "pos-item-edit-save");
        await UntilAsync(() => shell.Session.Controller.Taking.Value.Categories.SelectMany(c => c.Items).Single(i => i.Id == "it-croissant").Price == 175.5);
    }

    /// <summary>Keys typed one by one into the emptied field of the id, as a person types them; the field's text after.</summary>
    private static async Task<string?> TypeAsync(PosShell shell, string id, string keys)
    {
        await UntilAsync(() => Find(shell, id) is TextBox);
        var box = (TextBox)Find(shell, id)!;
        // The field is cleared and focused first, so the result is only the typed keys, entered
        // where a person's keys would go.
        box.Text = "";
        box.Focus();
        foreach (var key in keys)
        {
            shell.Window.KeyTextInput(key.ToString());
            // Slower than a reader's burst: four keys at a reader's pace are a scan, whose text the till takes back out of
            // the field once 100 ms pass with no key.
            await Task.Delay(60);
        }
        // The text right after the last key. With 60 ms gaps, no run of keys is fast enough to
        // count as a scan.
        return box.Text;
    }

    /// <summary>A language switch rebuilds the screen as a new shell on the same order: a serial item's sheet opens on
    /// the new screen, not unseen on the discarded one, and with it closed a scan adds its product.</summary>
    [AvaloniaFact]
    public async Task AfterALanguageSwitchTheSerialSheetOpensOnTheNewScreenAndAScanAddsItsProduct()
    {
        var language = Garvora.UI.Localization.GarvoraLanguage.Override;
        try
        {
            await using var till = await SignedIn.StartAsync("shell-serial-language");
            var old = await ShellAsync(till);
            // Switches to the other language: to English when the override is Russian, and to
            // Russian otherwise.
            PosLanguageSheet.Apply(old, language == "ru" ? "en" : "ru");
            // Waits for the window to hold a different shell that has drawn its menu. The old one
            // is discarded.
            await UntilAsync(() => till.Window!.Shell is { } s && s != old && Find(s, "pos-tile-it-grinder") is not null);
            var shell = till.Window!.Shell!;
            var ctl = shell.Session.Controller;

            await TapAsync(shell, "pos-tile-it-grinder");
            // The close button has to be found on the new shell, which is only possible if the
            // serial sheet opened there.
            await TapAsync(shell, "pos-serial-close");
            var wedge = new Wedge();
            shell.Scans.Attach(wedge);
            // A scan through a wedge attached to the new shell's hub must add its product to the
            // same order's controller.
            wedge.Sink!(new ScanEvent("4600000000042", ScanSource.HidWedge, 0));
            await UntilAsync(() => ctl.Taking.Value.Lines.Any(l => l.ItemId == "it-mug"));
        }
        finally
        {
            Garvora.UI.Localization.GarvoraLanguage.SetOverride(language);
        }
    }

    [AvaloniaFact]
    public async Task PickedMenuPeriodIsSavedAndTheMenuShownFollowsIt()
    {
        await using var till = await SignedIn.StartAsync("shell-menu-period");
        // Each period has its own item.
        var menuFile = Data(till, "users/own-1/locations/loc-1/menu.json");
        var menu = JsonNode.Parse(File.ReadAllText(menuFile))!;
        // Three items each get one period. The others have none, so the espresso stays on sale
        // whichever period is picked.
        var periodOf = new Dictionary<string, string> { ["it-croissant"] = "breakfast", ["it-soup"] = "lunch", ["it-latte"] = "dinner" };
        foreach (var item in menu["items"]!.AsArray())
            if (periodOf.TryGetValue((string)item!["id"]!, out var period)) item["periods"] = new JsonArray(period);
        File.WriteAllText(menuFile, menu.ToJsonString());
        var shell = await ShellAsync(till);
        var ctl = shell.Session.Controller;

        await TapAsync(shell, "pos-menu-period-open");
        // Waits for the period form to offer two choices, then picks the first one's source id.
        await UntilAsync(() => shell.Models.MenuPeriod.State.Value.Form is { Choices.Count: 2 });
        var pick = shell.Models.MenuPeriod.State.Value.Form!.Choices[0].SourceId;
        await TapAsync(shell, "pos-menu-period-choice-" + pick);
        // Changing the period needs the manager's PIN.
        await ApproveAsync(shell);

        await UntilAsync(() => shell.Models.MenuPeriod.State.Value.Form?.Active?.SourceId == pick);
        bool Off(string id) => ctl.Taking.Value.Categories.SelectMany(c => c.Items).Single(i => i.Id == id).OffPeriod;
        // Each item that was given a period is off exactly when its period differs from the picked
        // source id.
        await UntilAsync(() => periodOf.All(p => Off(p.Key) == (p.Value != pick)));
        Assert.False(Off("it-espresso"));
        var stored = JsonNode.Parse(File.ReadAllText(Data(till, "users/own-1/locations/loc-1/menu-periods.json")))!;
        // The pick is stored as an override in the location's menu periods file.
        Assert.Equal(pick, (string?)stored["override"]!["sourceId"]);
    }

    [AvaloniaFact]
    public async Task PlusAndMinusInAListRowStepTheDishByOne()
    {
        await using var till = await SignedIn.StartAsync("shell-list-step");
        var shell = await ShellAsync(till);
        var lines = shell.Session.Controller.Taking;
        shell.OpenDeviceMenu();
        await UntilAsync(() => Find(shell, "pos-menu-device-settings") is not null);
        // The list view is switched on from device settings, so the dish shows as a row with a
        // stepper.
        Checkout.SheetUi.Tap(shell.Window, "pos-menu-device-settings");
        Checkout.SheetUi.Tap(shell.Window, "pos-view-toggle-list");
        // Tapping the row adds one croissant, the starting quantity of 1 that the steps change.
        await TapAsync(shell, "menu-item-it-croissant");

        // The row's stepper is drawn anew after each step: «+» then «−», each found afresh.
        foreach (var (step, qty) in new[] { (1, 2d), (0, 1d) })
        {
            await UntilAsync(() => Find(shell, "menu-item-stepper-it-croissant") is not null);
            Find(shell, "menu-item-stepper-it-croissant")!.GetVisualDescendants().OfType<Button>().ElementAt(step)
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();
            // Checked after a single pump, and there must still be exactly one line, so a step
            // changes the existing line's quantity instead of adding a new line.
            Assert.Equal(qty, Assert.Single(lines.Value.Lines).Quantity);
        }
    }

    /// <summary>
    /// A scan source with no reader behind it. It keeps the callback it is started with, and tests
    /// call that callback to inject scans. The parameterless `Start` does nothing, and `Stop`
    /// clears the callback, which also turns `IsRunning` false.
    /// </summary>
    private sealed class Wedge : IScanSource
    {
        public Action<ScanEvent>? Sink;
        public bool IsRunning => Sink is not null;
        public void Start(Action<ScanEvent> sink) => Sink = sink;
        public void Start() { }
        public void Stop() => Sink = null;
    }
}
