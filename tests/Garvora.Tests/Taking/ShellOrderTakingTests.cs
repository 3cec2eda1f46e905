/*
 * Headless UI tests drive the signed-in till's shell through the order screen's sheets and the
 * lifecycle of a ticket's sent lines. The guest, price-check, discount, open-price, order-ready
 * and last-call sheets are tested, along with sending, parking, voiding and reopening a bill, the
 * ticket list's scroll position and the PIN pad hints. Shared helpers (ShellAsync, TapAsync, Find,
 * UntilAsync) come statically from ShellTakingTests. Each test signs in to its own fixture
 * directory; the two helpers at the end change that location's design JSON before the shell is
 * built. Results are checked through the controller's state and the JSON or text files the cloud
 * folder keeps.
 */
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Garvora.Pos.App.Strings;
using Garvora.Pos.Catalog;
using Garvora.Pos.Money;
using Xunit;
using static Garvora.Tests.Taking.ShellTakingTests;

namespace Garvora.Tests.Taking;

/// <summary>The order screen's sheets and the sent part of a ticket as the signed-in till's shell runs them.</summary>
public sealed class ShellOrderTakingTests
{
    [AvaloniaFact]
    public async Task GuestSheetOpensWithNoGuestYetAndTheTicketChangesAfterItCloses()
    {
        await using var till = await SignedIn.StartAsync("shell-guest-sheet");
        var shell = await ShellAsync(till);
        // The open task is discarded so the test can keep driving the sheet while it is still
        // open.
        _ = shell.TakingView!.OpenCustomerAsync();
        await TapAsync(shell, "pos-customer-close");
        await TapAsync(shell, "pos-tile-it-croissant");
        // The tile tapped after closing must reach the ticket, which shows the sheet really let go
        // of the screen.
        await UntilAsync(() => Find(shell, "pos-customer-sheet") is null && shell.Session.Controller.Taking.Value.Lines.Count == 1);
    }

    [AvaloniaFact]
    public async Task GuestSheetFindsTheCloudsGuestAndKeepsTheNameTypedForANewOne()
    {
        await using var till = await SignedIn.StartAsync("shell-guest-find");
        var shell = await ShellAsync(till);
        var ctl = shell.Session.Controller;
        _ = shell.TakingView!.OpenCustomerAsync();
        await UntilAsync(() => Find(shell, "pos-customer-search") is TextBox);
        ((TextBox)Find(shell, "pos-customer-search")!).Text = "Анна";
        // Waits for the search to show the guest's row, which proves the cloud's guest directory
        // was queried.
        await UntilAsync(() => Find(shell, "pos-directory-row-79005550199") is not null);

        ((TextBox)Find(shell, "pos-customer-new-phone")!).Text = "+7 900 123-45-67";
        ((TextBox)Find(shell, "pos-customer-new-name")!).Text = "Пётр";
        // The bind button is only pressed once the controller's customer state holds the typed
        // phone, so the bind does not run on an empty phone.
        await UntilAsync(() => ctl.CustomerUi.Value.Phone.Length > 0);
        // The button is found by its accessible name and its Click event is raised directly, which
        // skips hit-testing and layout.
        shell.Window.GetVisualDescendants().OfType<Button>().First(b => Avalonia.Automation.AutomationProperties.GetName(b) == "Привязать")
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // The guest attached to the ticket keeps the name typed into the new-guest field.
        await UntilAsync(() => ctl.Taking.Value.Customer?.Name == "Пётр");
    }

    [AvaloniaFact]
    public async Task GuestSheetPutsAFoundGuestOnTheTicketWithHerNameAndPhone()
    {
        await using var till = await SignedIn.StartAsync("shell-guest-pick");
        var shell = await ShellAsync(till);
        _ = shell.TakingView!.OpenCustomerAsync();
        await UntilAsync(() => Find(shell, "pos-customer-search") is TextBox);
        ((TextBox)Find(shell, "pos-customer-search")!).Text = "Анна";
        await TapAsync(shell, "pos-directory-row-79005550199");
        // A picked directory row must put both the name and the phone on the ticket.
        await UntilAsync(() => shell.Session.Controller.Taking.Value.Customer is { Name: "Анна", Phone: "+79005550199" });
    }

    [AvaloniaFact]
    public async Task GuestSheetGivesAGuestsPhoneTypedWithNoNameTheDirectorysName()
    {
        await using var till = await SignedIn.StartAsync("shell-guest-phone");
        var shell = await ShellAsync(till);
        var ctl = shell.Session.Controller;
        _ = shell.TakingView!.OpenCustomerAsync();
        await UntilAsync(() => Find(shell, "pos-customer-search") is TextBox);
        ((TextBox)Find(shell, "pos-customer-search")!).Text = "0199";
        // A search by the phone's last digits must find the same directory row.
        await UntilAsync(() => Find(shell, "pos-directory-row-79005550199") is not null);
        ((TextBox)Find(shell, "pos-customer-new-phone")!).Text = "+7 900 555-01-99";
        // Waits for the typed phone to reach the controller's customer state, as in the find test.
        await UntilAsync(() => ctl.CustomerUi.Value.Phone.Length > 0);
        shell.Window.GetVisualDescendants().OfType<Button>().First(b => Avalonia.Automation.AutomationProperties.GetName(b) == "Привязать")
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // With no name typed, the attached guest takes the name the directory holds for that
        // phone.
        await UntilAsync(() => ctl.Taking.Value.Customer?.Name == "Анна");
    }

    [AvaloniaFact]
    public async Task LastCallSheetNamesTheGuestWhosePhoneCalled()
    {
        await using var till = await SignedIn.StartAsync("shell-last-caller");
        var shell = await ShellAsync(till, "manager@example.test");
        // Records an incoming call for the location through the staff API, so the last-caller
        // sheet has a call to show.
        await shell.Session.StaffApi.PostAsync("/callers/calls", new JsonObject { ["locationId"] = "loc-1", ["phone"] = "+79005550199" }, default);
        await TapAsync(shell, "pos-cmd-menu-more");
        await TapAsync(shell, "pos-cmd-last-caller");
        // The sheet must show the caller's directory name behind the phone icon, not the bare
        // number.
        await UntilAsync(() => shell.Window.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "📞 Анна"));
    }

    [AvaloniaFact]
    public async Task PriceCheckTakesTheKeysTypedAsSoonAsItOpens()
    {
        await using var till = await SignedIn.StartAsync("shell-price-check");
        var shell = await ShellAsync(till, "manager@example.test");
        await TapAsync(shell, "pos-cmd-menu-more");
        await TapAsync(shell, "pos-cmd-price-check");
        // The price check must be open with no sheet left, so typed keys are not taken by a sheet.
        await UntilAsync(() => Find(shell, "pos-price-check-input") is TextBox && !shell.HasSheets);
        // Ten dispatcher rounds let any pending focus moves settle before typing begins.
        for (var i = 0; i < 10; i++) Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        // Text is typed to the window, not set on the box, so the check passes only if the input
        // already holds keyboard focus.
        foreach (var c in "Латте") shell.Window.KeyTextInput(c.ToString());
        Assert.Equal("Латте", ((TextBox)Find(shell, "pos-price-check-input")!).Text);
    }

    [AvaloniaFact]
    public async Task PriceCheckShowsTheSkuVariantWhoseBarcodeIsTyped()
    {
        await using var till = await SignedIn.StartAsync("shell-price-check-sku");
        var shell = await ShellAsync(till, "manager@example.test");
        await TapAsync(shell, "pos-cmd-menu-more");
        await TapAsync(shell, "pos-cmd-price-check");
        await UntilAsync(() => Find(shell, "pos-price-check-input") is TextBox);
        // SKU data is warmed before the barcode is typed, so the lookup can match a SKU variant.
        await shell.Session.Controller.WarmSkusAsync();
        ((TextBox)Find(shell, "pos-price-check-input")!).Text = "4600000000059";
        await UntilAsync(() => Find(shell, "pos-price-check-item-it-mug") is not null);
        var texts = Find(shell, "pos-price-check-item-it-mug")!.GetVisualDescendants().OfType<TextBlock>().Select(b => b.Text).ToList();
        Assert.Contains("Кружка · Белая 450 мл", texts);
        // The item's row must show both the variant's full label and its price figure.
        Assert.Contains(texts, x => x!.Contains("550"));
    }

    [AvaloniaFact]
    public async Task SavedLinesShowSentWhereOneIsVoidedThroughTheVoidAskAndTheReopenedOrderKeepsItsTableNoteTabNameAndAllergy()
    {
        await using var till = await SignedIn.StartAsync("shell-sent-lines");
        var shell = await ShellAsync(till, "manager@example.test");
        var ctl = shell.Session.Controller;
        // Table mode is set in the prefs and the shell is told, so the screen offers tables.
        shell.Session.Prefs.ServiceMode = PosServiceMode.Table;
        shell.NotifyViewSettingsChanged();
        await UntilAsync(() => ctl.Taking.Value.AvailableTables.Count > 1);
        // The second table is taken, which needs at least two tables, hence the wait above.
        var table = ctl.Taking.Value.AvailableTables[1];
        ctl.SelectTable(table);
        await TapAsync(shell, "pos-tile-it-croissant");
        // Notes, tab name and allergy are set before sending, so the reopened order can be checked
        // for each of them.
        ctl.SetOrderNotes("без лука");
        ctl.SetTabName("Иван");
        await ctl.SetGuestAllergyAsync(new Garvora.Core.Orders.GuestAllergy(["milk"], ""), default);
        await TapAsync(shell, "taking-send");

        // Opens the sent block so the sent line's workflow controls appear.
        await TapAsync(shell, "pos-draft-sent-block");
        var line = Assert.Single(ctl.Taking.Value.SentLines).LineId;
        await TapAsync(shell, "pos-line-workflow-toggle-" + line);
        // Marking the sent line cancelled must raise the void ask, whose reason box is awaited
        // next.
        await TapAsync(shell, "pos-line-wf-cancelled-" + line);
        await UntilAsync(() => Find(shell, "void-ask-reason") is TextBox);

        var order = ctl.Taking.Value.TargetOrder!.OrderId;
        // Waits for the sent order to show among the location's open bills before reopening it.
        await UntilAsync(() => ctl.OpenBills("loc-1").Any(o => o.OrderId == order));
        ctl.StartAddItems(ctl.OpenBills("loc-1").Single(o => o.OrderId == order));
        Assert.Equal("без лука", ctl.Taking.Value.OrderNotes);
        // Tab name, the single allergy code and the selected table are compared as one tuple, so
        // any mismatch is reported together.
        Assert.Equal(("Иван", "milk", table), (ctl.Taking.Value.TabName, Assert.Single(ctl.Taking.Value.GuestAllergy!.Codes), ctl.Taking.Value.Table));
    }

    [AvaloniaFact]
    public async Task SendToKitchenFromTheTicketMenuSavesTheBillToTheKitchen()
    {
        await using var till = await SignedIn.StartAsync("shell-send-kitchen");
        var shell = await ShellAsync(till);
        var ctl = shell.Session.Controller;
        await TapAsync(shell, "pos-tile-it-croissant");
        await TapAsync(shell, "pos-cmd-ticket-more");
        await TapAsync(shell, "pos-cmd-send-kitchen");

        await UntilAsync(() => ctl.Taking.Value.TargetOrder is not null);
        // Reads the order file the cloud keeps for this location, named after the order id.
        var stored = JsonNode.Parse(File.ReadAllText(Path.Combine(till.Dir, "cloud", "buckets", "garvora-orders", "orders", "loc-1",
            ctl.Taking.Value.TargetOrder!.OrderId + ".json")))!;
        // The stored order must carry a sent-to-kitchen time, and the line must now count as sent.
        Assert.NotNull(stored["sentToKitchenAt"]);
        Assert.Equal("it-croissant", Assert.Single(ctl.Taking.Value.SentLines).ItemId);
    }

    [AvaloniaFact]
    public async Task ParkedBillReachesTheKitchenOnlyWhenItIsSentAndReopenedCallsItsLinesUnsent()
    {
        await using var till = await SignedIn.StartAsync("shell-park");
        var shell = await ShellAsync(till);
        var ctl = shell.Session.Controller;
        await TapAsync(shell, "pos-tile-it-croissant");
        // F4 parks the bill without a send, which the open-bills count then confirms.
        shell.Window.KeyPress(Key.F4, RawInputModifiers.None, PhysicalKey.F4, null);
        await UntilAsync(() => ctl.OpenBills("loc-1").Count == 1);
        var tickets = Path.Combine(till.Dir, "cloud", "kitchen-print", "tickets.txt");
        // No kitchen ticket file exists yet, so parking printed nothing.
        Assert.False(File.Exists(tickets));

        // Reads the sent block's accessible name, which carries the sent or unsent count, or null
        // when the block is missing.
        string? Head() => Find(shell, "pos-draft-sent-block") is { } b ? Avalonia.Automation.AutomationProperties.GetName(b) : null;
        ctl.StartAddItems(ctl.OpenBills("loc-1").Single());
        // Reopened, the parked bill's one line is called unsent.
        await UntilAsync(() => Head() == "Не отправлено: 1");
        await TapAsync(shell, "pos-cmd-ticket-more");
        await TapAsync(shell, "pos-cmd-send-kitchen");
        // After the send the block counts it as sent and the kitchen ticket file appears.
        await UntilAsync(() => Head() == "Отправлено (1)" && File.Exists(tickets));
        Assert.Contains("1 x Круассан", File.ReadAllText(tickets));
    }

    [AvaloniaFact]
    public async Task NewLinesAreCalledUnsentOnlyOnceASendFailed()
    {
        await using var till = await SignedIn.StartAsync("shell-unsent");
        var shell = await ShellAsync(till);
        await TapAsync(shell, "pos-tile-it-croissant");
        await TapAsync(shell, "pos-cmd-ticket-more");
        // Before any send has failed, no unsent marker is shown even though the line is new.
        Assert.Null(Find(shell, "pos-draft-unsent"));

        // Stopping the cloud makes the next send fail.
        await till.StopCloudAsync();
        await TapAsync(shell, "pos-cmd-send-kitchen");
        await UntilAsync(() => Find(shell, "pos-draft-unsent") is not null);
    }

    [AvaloniaFact]
    public async Task TicketListStaysWhereItWasScrolledAndAQuietSyncPassDoesNotRedrawIt()
    {
        await using var till = await SignedIn.StartAsync("shell-ticket-scroll");
        var shell = await ShellAsync(till);
        var ctl = shell.Session.Controller;
        // Lines with a note each stand alone, enough to scroll.
        for (var i = 0; i < 20; i++)
            ctl.AddLine(ctl.MenuItem("it-croissant")!, new Dictionary<string, string>(), [], 1, false, null, false, null, note: "n" + i);
        // Picks the first scroll viewer in the ticket pane that can scroll vertically.
        ScrollViewer List() => Find(shell, "pos-ticket-pane")!.GetVisualDescendants().OfType<ScrollViewer>().First(s => s.ScrollBarMaximum.Y > 0);
        await UntilAsync(() => Find(shell, "pos-ticket-pane")!.GetVisualDescendants().OfType<ScrollViewer>().Any(s => s.ScrollBarMaximum.Y > 0));
        var bottom = List().ScrollBarMaximum.Y;
        // Scrolls to the bottom, the position that must survive what follows.
        List().Offset = new Avalonia.Vector(0, bottom);
        // A first sync pass flushes any pending work before the counter is hooked up, so only the
        // later pass is counted.
        await shell.Session.Sync.Engine!.DrainOnceAsync(default);
        var published = 0;
        shell.Session.SyncStatus.Changed += _ => published++;

        // This pass is expected to have nothing to publish.
        await shell.Session.Sync.Engine!.DrainOnceAsync(default);
        ctl.SetOrderNotes("без лука");
        // Twenty rounds of a 10 ms delay plus dispatcher jobs give any late publish or redraw time
        // to show.
        for (var i = 0; i < 20; i++) { await Task.Delay(10); Avalonia.Threading.Dispatcher.UIThread.RunJobs(); }
        Assert.Equal(0, published);
        // The offset is still the bottom, so the list was not rebuilt and scrolled back.
        Assert.Equal(bottom, List().Offset.Y);
    }

    [AvaloniaFact]
    public async Task DiscountSheetsNameTheAmountKindAndShowACouponTheyRedeemed()
    {
        await using var till = await SignedIn.StartAsync("shell-coupon");
        var shell = await ShellAsync(till, "manager@example.test");
        await TapAsync(shell, "pos-tile-it-croissant");
        var line = shell.Session.Controller.Taking.Value.Lines[0].LineId;
        await TapAsync(shell, "pos-line-workflow-toggle-" + line);
        await TapAsync(shell, "pos-line-discount-btn-" + line);
        await UntilAsync(() => Find(shell, "pos-line-discount-type-amount") is ToggleButton);
        // The amount toggle's text must hold no brace, so no unfilled format placeholder reaches
        // the screen.
        Assert.DoesNotContain("{", (string)((ToggleButton)Find(shell, "pos-line-discount-type-amount")!).Content!);
        await TapAsync(shell, "pos-line-discount-cancel");

        // The whole-check discount sheet is opened without awaiting, so its coupon box can be
        // filled while it is open.
        _ = shell.TakingView!.OpenDiscountAsync();
        await UntilAsync(() => Find(shell, "pos-discount-sheet") is not null && Find(shell, "pos-coupon-code") is TextBox);
        ((TextBox)Find(shell, "pos-coupon-code")!).Text = "WELCOME10";
        await TapAsync(shell, "pos-coupon-apply");
        // Polls up to 600 times at 10 ms, about six seconds, for the coupon's accepted mark.
        for (var i = 0; i < 600 && Find(shell, "pos-coupon-ok") is null; i++) { await Task.Delay(10); Avalonia.Threading.Dispatcher.UIThread.RunJobs(); }
        // On failure the message lists every visible text, to show what the sheet said instead.
        Assert.True(Find(shell, "pos-coupon-ok") is not null, string.Join("|", shell.Window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text)));
        // An accepted coupon must not also show the refusal mark.
        Assert.Null(Find(shell, "pos-coupon-refused"));
    }

    [AvaloniaFact]
    public async Task LineDiscountFromTheSentLinesMenuReachesTheCloudsOrder()
    {
        await using var till = await SignedIn.StartAsync("shell-sent-discount");
        var shell = await ShellAsync(till, "manager@example.test");
        var ctl = shell.Session.Controller;
        shell.Session.Prefs.ServiceMode = PosServiceMode.Table;
        shell.NotifyViewSettingsChanged();
        await UntilAsync(() => ctl.Taking.Value.AvailableTables.Count > 1);
        ctl.SelectTable(ctl.Taking.Value.AvailableTables[1]);
        await TapAsync(shell, "pos-tile-it-croissant");
        await TapAsync(shell, "taking-send");
        await TapAsync(shell, "pos-draft-sent-block");
        var line = Assert.Single(ctl.Taking.Value.SentLines).LineId;
        await TapAsync(shell, "pos-line-workflow-toggle-" + line);
        await TapAsync(shell, "pos-line-discount-btn-" + line);
        await UntilAsync(() => Find(shell, "pos-line-discount-value") is TextBox);
        ((TextBox)Find(shell, "pos-line-discount-value")!).Text = "10";
        // The line discount is applied to a line that was already sent.
        await TapAsync(shell, "pos-line-discount-apply");

        var file = Path.Combine(till.Dir, "cloud", "buckets", "garvora-orders", "orders", "loc-1", ctl.Taking.Value.TargetOrder!.OrderId + ".json");
        // Passes once the order file kept in the cloud holds the new total after the line
        // discount.
        await UntilAsync(() => JsonNode.Parse(File.ReadAllText(file))!["totalAmount"]!.GetValue<double>() == 162);
    }

    [AvaloniaFact]
    public async Task OrderReadyCallTakesTheTypedNumberAndCallsIt()
    {
        await using var till = await SignedIn.StartAsync("shell-order-ready");
        // The order-ready command is placed in "More" before the shell is built.
        MenuMore(till, "orderReadyCall");
        var shell = await ShellAsync(till);
        await TapAsync(shell, "pos-cmd-menu-more");
        await TapAsync(shell, "pos-cmd-order-ready-call");
        await UntilAsync(() => Find(shell, "pos-order-ready-number") is TextBox);
        var number = (TextBox)Find(shell, "pos-order-ready-number")!;
        number.Text = "7";
        // Focus is asked for until the number box reports it, so the Enter below goes to that box.
        await UntilAsync(() => number.Focus() && number.IsFocused);
        shell.Window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        // Enter calls the typed number, and the flash message must name it.
        await UntilAsync(() => shell.Session.Flash.Value == "Заказ 7 вызван");
        // The number box stays on screen after the call.
        Assert.NotNull(Find(shell, "pos-order-ready-number"));
    }

    [AvaloniaFact]
    public async Task CategoryStripFollowsTheArrangedOrder()
    {
        await using var till = await SignedIn.StartAsync("shell-category-order");
        string[] arranged = ["cat-food", "cat-bar", "cat-ware", "cat-goods", "cat-sweets", "cat-coffee"];
        // The design's category order is rewritten before sign-in, so the strip is built from the
        // arranged list.
        EditDesign(till, d => d["categoryOrder"] = new JsonObject { [""] = new JsonArray(arranged.Select(a => (JsonNode)a).ToArray()) });
        var shell = await ShellAsync(till);
        var strip = shell.Window.GetVisualDescendants().OfType<Control>()
            .Select(c => Avalonia.Automation.AutomationProperties.GetAutomationId(c))
            .Where(id => id is not null && id.StartsWith("pos-cat-cat-")).Select(id => id![8..]).Distinct().ToList();
        Assert.Equal(arranged, strip);
    }

    [AvaloniaFact]
    public async Task PinPadSaysWhatACheckDiscountAndTheDesignModeNeedTheirPinFor()
    {
        await using var till = await SignedIn.StartAsync("shell-pin-texts");
        var shell = await ShellAsync(till);
        // True when any text block on the window shows exactly the given text.
        bool Shows(string text) => shell.Window.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text);
        // Approval requests wait for a PIN, so their tasks are discarded and only the PIN pad's
        // hint is checked.
        _ = shell.Models.Operator.RequestApprovalAsync(ApprovalKind.CheckDiscount, "15%");
        await UntilAsync(() => Shows(PosAppStrings.PosPinApproveHintCheckDiscount("15%")));
        _ = shell.Models.Operator.RequestApprovalAsync(ApprovalKind.DesignMode, "design-mode:enter");
        await UntilAsync(() => Shows(PosAppStrings.PosPinApproveHintDesignMode));
        // The design-mode request's raw reason token must not be shown to the operator.
        Assert.DoesNotContain(shell.Window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text?.Contains("design-mode:") == true);
    }

    [AvaloniaFact]
    public async Task OpenPriceSheetWithAnEmptyPriceStaysOpenWithWhatWasTypedAndSaysWhy()
    {
        await using var till = await SignedIn.StartAsync("shell-open-price");
        MenuMore(till, "openAmountItem");
        var shell = await ShellAsync(till, "manager@example.test");
        await TapAsync(shell, "pos-cmd-menu-more");
        await TapAsync(shell, "pos-cmd-open-amount-item");
        await UntilAsync(() => Find(shell, "pos-open-amount-name") is TextBox);
        ((TextBox)Find(shell, "pos-open-amount-name")!).Text = "Торт";
        // Takes the first reason button, whichever reasons the sheet offers.
        var reason = shell.Window.GetVisualDescendants().OfType<Control>()
            .Select(c => Avalonia.Automation.AutomationProperties.GetAutomationId(c)).First(id => id?.StartsWith("pos-open-amount-reason-") == true)!;
        await TapAsync(shell, reason);
        // Add is tapped with a name and a reason but no price.
        await TapAsync(shell, "pos-open-amount-add");
        await UntilAsync(() => Find(shell, "pos-open-amount-refusal") is not null);
        // The refused sheet stays open and keeps the typed name.
        Assert.Equal("Торт", ((TextBox)Find(shell, "pos-open-amount-name")!).Text);
        // No line was added to the ticket.
        Assert.Empty(shell.Session.Controller.Taking.Value.Lines);
    }

    /// <summary>The location's sale screen design at the cloud stand-in, changed before the till reads it.</summary>
    internal static void EditDesign(SignedIn till, Action<JsonNode> edit)
    {
        // Combines the bucket name with a relative path written with slashes, which Path.Combine
        // keeps as written.
        var file = Path.Combine(till.Dir, "cloud", "buckets", "garvora-data", "users/own-1/locations/loc-1/pos-settings.json");
        var settings = JsonNode.Parse(File.ReadAllText(file))!;
        // The edit gets the design node itself, so callers change only the design and not the rest
        // of the settings.
        edit(settings["workspaces"]!["default"]!["layout"]!["base"]!["design"]!);
        File.WriteAllText(file, settings.ToJsonString());
    }

    /// <summary>
    /// Appends a command id to the design's "More" zone through EditDesign.
    /// </summary>
    private static void MenuMore(SignedIn till, string command) =>
        EditDesign(till, d => d["zones"]!["menuMore"]!.AsArray().Add(command));
}
