/*
 * Drives the point-of-sale shell's design mode end to end in a headless Avalonia window. Each test
 * starts a signed-in till in its own directory, opens the shell, waits for a location and enters
 * design mode, then applies, saves, keeps or answers edits and checks what the sale screen draws
 * or what the location's settings file holds. PartAsync is the shared wait: it polls the window's
 * logical tree, pumping render ticks and dispatcher jobs, until a match appears. TapAsync invokes
 * a control through its automation peer, while Click sends real mouse input at a box's centre.
 * Several tests rewrite the bucket's JSON, on disk or through storage, to set up a menu-less
 * location, a profile limit or a write conflict.
 */
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Avalonia;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Garvora.Pos;
using Garvora.Pos.App.Screens;
using Garvora.Pos.App.Design.ListMode;
using Garvora.Pos.Design.Model;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Design.Write;
using Garvora.Pos.Money;
using Xunit;

namespace Garvora.Tests.Design;

/// <summary>Design mode as the shell opens it: the manager's PIN admits, a move is undone, a rename is saved and the stand-in serves it.</summary>
public sealed class DesignShellTests
{
    /// <summary>
    /// Returns the first control in the window's logical tree that satisfies match, retrying up to
    /// 1000 times with a 10 ms pause, a forced render tick and a dispatcher drain between tries, so
    /// about ten seconds of delays before a TimeoutException carrying what. Many callers pass a
    /// predicate that ignores the control and tests shell state, which turns this into a general
    /// wait for that state.
    /// </summary>
    private static async Task<Control> PartAsync(SignedIn till, Func<Control, bool> match, string what)
    {
        for (var i = 0; i < 1000; i++)
        {
            // Only the logical tree is searched, so anything drawn over the screen outside it,
            // such as the quantity dialog, is not found here.
            if (till.Window!.GetLogicalDescendants().OfType<Control>().FirstOrDefault(match) is { } found) return found;
            await Task.Delay(10);
            // A render tick plus a dispatcher drain lets layout, bindings and posted continuations
            // run before the next look.
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
        }
        throw new TimeoutException(what);
    }

    /// <summary>
    /// Waits for a control with this automation id that is also effectively enabled, so a button
    /// drawn disabled is skipped until it enables, then presses it through the automation peer
    /// rather than the mouse.
    /// </summary>
    private static async Task TapAsync(SignedIn till, string id)
    {
        // The cast to IInvokeProvider throws if the found control's peer cannot be invoked, so id
        // must name a button-like control.
        var peer = ControlAutomationPeer.CreatePeerForElement(await PartAsync(till, c => AutomationProperties.GetAutomationId(c) == id && c.IsEffectivelyEnabled, id));
        ((IInvokeProvider)peer).Invoke();
        // Drains the dispatcher so work the handler posted has run before the caller's next step.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Into design mode from the command, as a cashier a manager's PIN admits (a manager goes in himself).</summary>
    private static async Task EnterAsync(SignedIn till, PosShell shell, string? after = null)
    {
        // The operator model owns the PIN pad that approval uses.
        var pad = shell.Models.Operator;
        shell.Design.OpenEntry(PosDesignVia.Command);
        // When the signed-in user may design, the entry sheet offers entering directly. Otherwise
        // approval is requested and the pad must show an Approve request before any digits are
        // typed.
        if (shell.Design.CanDesign()) await TapAsync(till, "pos-dm-entry-here");
        else
        {
            await TapAsync(till, "pos-dm-entry-approve");
            await PartAsync(till, _ => pad.Pad.Value.Request is PinPadRequest.Approve, "manager PIN pad");
            // Four digits are fed one at a time, as key taps would, and then submitted.
            foreach (var c in "1111") pad.Digit(c);
            await pad.SubmitAsync();
        }
        // An optional extra tap on a sheet that appears at entry, such as the resume sheet's
        // continue.
        if (after is not null) await TapAsync(till, after);
        // Design mode counts as open once the overlay exists and its registry lists at least one
        // item in the menuBar zone.
        await PartAsync(till, _ => shell.Design.Overlay is { } o && o.Registry.Items.Any(i => i.Zone == "menuBar"), "design mode");
    }

    /// <summary>A left click at the middle of the control, through the window's input.</summary>
    private static void Click(SignedIn till, Visual on, Rect box)
    {
        // The box is in the coordinates of the visual on, so its centre is mapped into window
        // coordinates. For a control's own Rect(0, 0, w, h) the click lands at (w/2, h/2) of that
        // control.
        var at = on.TranslatePoint(box.Center, till.Window!)!.Value;
        // A down and up pair at the same point forms one left click through the window's real
        // input path, so whatever lies on top at that point receives it.
        till.Window!.MouseDown(at, MouseButton.Left);
        till.Window.MouseUp(at, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task CashierAdmittedByAManagersPinIsOfferedTheDraftHeDeferredAndResumesIt()
    {
        // Every test passes its own name, which gives it a separate directory and no shared state
        // with other tests.
        await using var till = await SignedIn.StartAsync("design-resume");
        // Signed in without a user argument, unlike most tests here, so EnterAsync may take the
        // approval path.
        await till.SignInAsync();
        var shell = await till.ShellAsync();
        await PartAsync(till, _ => shell.Session.Controller.Taking.Value.Location is not null, "location");
        await EnterAsync(till, shell);
        // The menuBar ids in registry order; items[^1] is the last one.
        var items = shell.Design.Overlay!.Registry.Items.Where(i => i.Zone == "menuBar").Select(i => i.Id).ToList();
        // Apply returns null when it accepts an op, so each Assert.Null here checks that the edit
        // was accepted.
        Assert.Null(shell.Design.Apply(PosDesignOp.Move(items[^1], "menuBar", 0)));
        // Leaving with Later keeps the unsaved session instead of discarding it.
        shell.Design.Exit(PosDesignExitKind.Later);

        // The second entry shows the resume sheet, and continue restores the kept session: exactly
        // the one move op.
        await EnterAsync(till, shell, after: "pos-dm-resume-continue");
        Assert.Single(shell.Design.Session!.Ops);
    }

    [AvaloniaFact]
    public async Task ClickOnAnElementSelectsItOnTheScreenAndInTheListWhichNamesItsZones()
    {
        await using var till = await SignedIn.StartAsync("design-select");
        await till.SignInAsync("manager@example.test");
        var shell = await till.ShellAsync();
        await PartAsync(till, _ => shell.Session.Controller.Taking.Value.Location is not null, "location");
        await EnterAsync(till, shell);
        var overlay = shell.Design.Overlay!;
        var first = overlay.Registry.Items.First(i => i.Zone == "menuBar");

        // The registry box is given in overlay-surface coordinates, so the click is centred on the
        // first menuBar item.
        Click(till, overlay.Surface, new Rect(first.Box.X, first.Box.Y, first.Box.W, first.Box.H));
        Assert.Equal(first.Id, shell.Design.Session!.Selected);
        // A click on a menu tile selects the menu.
        var tile = till.Window!.GetVisualDescendants().OfType<Control>().First(c => AutomationProperties.GetAutomationId(c) == "pos-tile-it-croissant");
        // The tile's origin is mapped into surface coordinates and paired with its size, so the
        // click hits the tile's centre on the overlay. The expected selection is the catalogGrid
        // block, not the tile.
        Click(till, overlay.Surface, new Rect(tile.TranslatePoint(default, overlay.Surface)!.Value, tile.Bounds.Size));
        Assert.Equal("catalogGrid", shell.Design.Session!.Selected);
        // Clearing the selection makes sure the list click below is the thing that selects a row.
        shell.Design.Select(null);
        await TapAsync(till, "pos-dm-view-list");
        // A row drawn inside the window: its name is tapped.
        var editor = Garvora.Pos.App.Design.Commands.PosDesignEditor.Current!;
        (string Id, TextBlock? Name) Visible() => overlay.Registry.Items.Select(i => (i.Id, till.Window!.GetVisualDescendants().OfType<TextBlock>()
            .FirstOrDefault(t => t.Text == editor.NameOf(i.Id) && t.FindAncestorOfType<PosDesignListView>() is not null
                && t.TranslatePoint(default, till.Window!)!.Value.Y is > 0 and var y && y + t.Bounds.Height < till.Window!.Bounds.Height)))
            .FirstOrDefault(r => r.Item2 is not null);
        // The list may still be redrawing: a click goes to the row drawn now, until one is selected.
        string? id = null;
        // Up to 100 rounds of 20 ms. id is reset each round to whichever row is drawn fully inside
        // the window now, so a redraw that moves rows retargets the click. The loop stops once
        // that row is the selection.
        for (var i = 0; i < 100 && (id is null || shell.Design.Session!.Selected != id); i++)
        {
            await Task.Delay(20);
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
            // Only a row whose name TextBlock was found is clicked; the click covers the
            // TextBlock's own bounds.
            if (Visible() is (var row, { } name)) { id = row; Click(till, name, new Rect(name.Bounds.Size)); }
        }
        // If no row was ever visible, id stays null and this compares null with the selection.
        Assert.Equal(id, shell.Design.Session!.Selected);
        var zone = Garvora.Pos.App.Strings.PosAppStrings.Table["design.zone.menuBar"];
        // The table must hold a real label for the zone key, so the search below cannot pass by
        // finding the key text itself.
        Assert.NotEqual("design.zone.menuBar", zone);
        // The zone's label appears inside some button's string content, which shows that the list
        // names the zone.
        await PartAsync(till, c => c is Button { Content: string t } && t.Contains(zone), "zone name in the list");
    }

    [AvaloniaFact]
    public async Task BlockSheetOpensFromTheActionPanelOfAnElementSelectedInTheList()
    {
        await using var till = await SignedIn.StartAsync("design-block");
        await till.SignInAsync("manager@example.test");
        var shell = await till.ShellAsync();
        await PartAsync(till, _ => shell.Session.Controller.Taking.Value.Location is not null, "location");
        await EnterAsync(till, shell);
        await TapAsync(till, "pos-dm-view-list");
        // Selection is set through the API, so the loop below only has to reach the action panel.
        shell.Design.Select("ticketLines");
        Assert.Equal("ticketLines", shell.Design.Session!.Selected);
        // The panel's button is clicked where it is drawn (the list must not lie over it), until the sheet opens.
        for (var i = 0; i < 50 && !till.Window!.GetLogicalDescendants().OfType<Garvora.Pos.App.Design.Blocks.PosDesignListViewSheet>().Any(); i++)
        {
            await Task.Delay(20);
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
            // Each round waits for the props button to be effectively visible, then clicks it with
            // real input. While the list still lies over the button the click misses and the round
            // repeats, up to 50 times.
            var props = await PartAsync(till, c => AutomationProperties.GetAutomationId(c) == "pos-dm-act-props" && c.IsEffectivelyVisible, "block props");
            Click(till, props, new Rect(props.Bounds.Size));
        }
        // A final wait, so the test fails with a timeout if the loop ran out before the sheet
        // appeared.
        await PartAsync(till, c => c is Garvora.Pos.App.Design.Blocks.PosDesignListViewSheet, "list view sheet");
    }

    [AvaloniaFact]
    public async Task AtALocationWithNoMenuTheSaleScreenShowsTheSampleTicketsUnnamedLines()
    {
        await using var till = await SignedIn.StartAsync("design-no-menu");
        // The cloud bucket is mirrored under the till's directory, so its menu file can be edited
        // before sign-in.
        var menuFile = Path.Combine(till.Dir, "cloud", "buckets", "garvora-data", "users/own-1/locations/loc-1/menu.json");
        var menu = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(menuFile))!;
        // Replacing items with an empty array leaves the location with no menu when the shell
        // loads it.
        menu["items"] = new System.Text.Json.Nodes.JsonArray();
        File.WriteAllText(menuFile, menu.ToJsonString());
        await till.SignInAsync("manager@example.test");
        var shell = await till.ShellAsync();
        await PartAsync(till, _ => shell.Session.Controller.Taking.Value.Location is not null, "location");
        await EnterAsync(till, shell);
        // In design mode the ticket pane then shows the sample ticket, whose line ids carry a
        // sample_ prefix.
        await PartAsync(till, c => AutomationProperties.GetAutomationId(c) == "pos-line-qty-sample_line4", "sample ticket");
    }

    [AvaloniaFact]
    public async Task MenuBlockSavedInDesignModeLaysOutTheSaleScreensTiles()
    {
        await using var till = await SignedIn.StartAsync("design-tiles");
        await till.SignInAsync("manager@example.test");
        var shell = await till.ShellAsync();
        await PartAsync(till, _ => shell.Session.Controller.Taking.Value.Location is not null, "location");
        // The tile's width before any edit, taken once layout has given it a nonzero size.
        var before = (await PartAsync(till, c => AutomationProperties.GetAutomationId(c) == "pos-tile-it-croissant" && c.Bounds.Width > 0, "tile")).Bounds.Width;
        await EnterAsync(till, shell);
        // A generic setBlock op built as raw JSON sets the catalog grid to two columns.
        Assert.Null(shell.Design.Apply(new System.Text.Json.Nodes.JsonObject { ["op"] = "setBlock", ["block"] = "catalogGrid", ["key"] = "columns", ["value"] = 2 }));
        Assert.Equal(PosDesignSaveKind.Saved, (await shell.Design.SaveAsync())?.Kind);
        // Fewer, wider columns are detected by width alone. For example, a 100 px tile must grow
        // past 150 px.
        await PartAsync(till, c => AutomationProperties.GetAutomationId(c) == "pos-tile-it-croissant" && c.Bounds.Width > before * 1.5, "two columns of tiles");
    }

    /// <summary>«Тип заказа» and «Режим обслуживания» hidden in design mode and saved leave the sale screen, the shift tasks
    /// and hall chips (the hall in no zone of the layout) staying; shown again and saved, they come back.</summary>
    [AvaloniaFact]
    public async Task OrderTypeAndServiceModeHiddenInDesignModeLeaveTheSaleScreenAndComeBackWhenShown()
    {
        await using var till = await SignedIn.StartAsync("design-hide-order");
        // The bridge offer is put off first: coming 4 s after the shell loads, it would take the screen from design mode.
        var shell = await Taking.ShellTakingTests.ShellAsync(till, "manager@example.test");
        // Presence is checked in the logical tree by automation id.
        bool On(string id) => till.Window!.GetLogicalDescendants().OfType<Control>().Any(c => AutomationProperties.GetAutomationId(c) == id);
        await PartAsync(till, _ => On("pos-order-type-toggle") && On("pos-chip-service-mode") && On("pos-chip-shift-tasks") && On("pos-hall-chip"),
            "order type, mode, tasks and hall");
        // Each round re-enters design mode, because a successful save leaves it (the last test
        // checks Active is false after SaveAsync).
        foreach (var op in new[] { "hide", "show" })
        {
            await EnterAsync(till, shell);
            foreach (var id in new[] { "orderType", "serviceMode" })
                Assert.Null(shell.Design.Apply(new System.Text.Json.Nodes.JsonObject { ["op"] = op, ["id"] = id }));
            Assert.Equal(PosDesignSaveKind.Saved, (await shell.Design.SaveAsync())?.Kind);
            // The toggle and mode chip must be present exactly when the round is show, while the
            // tasks and hall chips stay in both rounds.
            await PartAsync(till, _ => On("pos-order-type-toggle") == (op == "show") && On("pos-chip-service-mode") == (op == "show")
                && On("pos-chip-shift-tasks") && On("pos-hall-chip"), op + " order type and mode");
        }
    }

    [AvaloniaFact]
    public async Task TheNumpadTheLayoutPlacesUnderTheMenuEntersCodesAndQuantitiesAndIsTickedInDesignMode()
    {
        await using var till = await SignedIn.StartAsync("design-numpad");
        var shell = await Taking.ShellTakingTests.ShellAsync(till, "manager@example.test");
        var ctl = shell.Session.Controller;
        // The seed's «Зал» places the numpad under the menu: one pad, outside the ticket's pane.
        Control[] Pads() => till.Window!.GetLogicalDescendants().OfType<Control>()
            .Where(c => AutomationProperties.GetAutomationId(c) == "pos-numpad-block").ToArray();
        // Exactly one pad, with no ancestor that is the ticket pane.
        bool UnderTheMenu() => Pads() is [var pad]
            && !pad.GetLogicalAncestors().OfType<Control>().Any(a => AutomationProperties.GetAutomationId(a) == "pos-ticket-pane");
        await PartAsync(till, _ => UnderTheMenu(), "one numpad under the menu");
        // Thirteen digit keys then code, then 2 then qty. Each key is tapped through its
        // automation id, and each id is built from the key text.
        foreach (var key in "4600000000011".Select(c => c.ToString()).Append("code").Concat(["2", "qty"]))
            await TapAsync(till, "pos-numpad-key-" + key);
        // Tapped after the quantity key, so the tile's line should get the entered quantity of 2.
        await Taking.ShellTakingTests.TapAsync(shell, "pos-tile-it-croissant");
        await PartAsync(till, _ => ctl.Taking.Value.Lines.Count == 2, "two lines");
        // The expected lines in order: the one from the code entry with quantity 1, then the
        // croissant with quantity 2. Quantities are cast to double for the tuple comparison.
        Assert.Equal([("it-espresso", 1.0), ("it-croissant", 2.0)], ctl.Taking.Value.Lines.Select(l => (l.ItemId, (double)l.Quantity)));
        // A fresh order, so the design saves below start from an empty ticket.
        ctl.StartNewOrder(null, "loc-1");
        // Unticked, the layout leaves it out (a pad in each zone, as for a layout without it); ticked, it is back under the menu.
        foreach (var op in new[] { "hide", "show" })
        {
            await EnterAsync(till, shell);
            Assert.Null(shell.Design.Apply(new System.Text.Json.Nodes.JsonObject { ["op"] = op, ["id"] = "numpad" }));
            Assert.Equal(PosDesignSaveKind.Saved, (await shell.Design.SaveAsync())?.Kind);
            // Hidden, the layout drops the pad from under the menu and two pads appear, one in
            // each zone. Shown again, the single pad returns outside the ticket pane.
            await PartAsync(till, _ => op == "hide" ? Pads().Length == 2 : UnderTheMenu(), op + " numpad");
        }
    }

    [AvaloniaFact]
    public async Task TicketLinesSortSavedInDesignModeOrdersTheTicketAndATappedLineIsTheOneEdited()
    {
        await using var till = await SignedIn.StartAsync("design-line-sort");
        await till.SignInAsync("manager@example.test");
        var shell = await till.ShellAsync();
        var ctl = shell.Session.Controller;
        // Waits for the soup item as well, because AddLine below is handed ctl.MenuItem(...)! for
        // each item.
        await PartAsync(till, _ => ctl.Taking.Value.Location is not null && ctl.MenuItem("it-soup") is not null, "location");
        // Saved with an empty ticket (one with lines is offered to be saved first); then Суп дня ×2 (second course),
        // Круассан and Эспрессо are added.
        async Task ShownAsync(string sort, params string[] items)
        {
            // Starting a new order first keeps the ticket empty at entry, which avoids the offer
            // to save a ticket that has lines.
            ctl.StartNewOrder(null, "loc-1");
            await EnterAsync(till, shell);
            // The block key list:ticketLines addresses the ticket-lines list's settings.
            Assert.Null(shell.Design.Apply(new System.Text.Json.Nodes.JsonObject { ["op"] = "setBlock", ["block"] = "list:ticketLines", ["key"] = "sort", ["value"] = sort }));
            Assert.Equal(PosDesignSaveKind.Saved, (await shell.Design.SaveAsync())?.Kind);
            foreach (var (item, qty) in new[] { ("it-soup", 2), ("it-croissant", 1), ("it-espresso", 1) })
                ctl.AddLine(ctl.MenuItem(item)!, new Dictionary<string, string>(), [], qty, false, null, false, null);
            // The first line added is the soup, so cycling its course moves it to the second
            // course.
            ctl.CycleLineCourse(ctl.Taking.Value.Lines[0].LineId);
            // The ticket's quantity controls in visual-tree order, mapped back to item ids. Ids
            // that match no current line are dropped.
            string[] Shown() => till.Window!.GetVisualDescendants().Select(AutomationProperties.GetAutomationId).OfType<string>()
                .Select(id => ctl.Taking.Value.Lines.FirstOrDefault(l => "pos-line-qty-" + l.LineId == id)?.ItemId).OfType<string>().ToArray();
            // The drawn order must equal the expected order exactly.
            await PartAsync(till, _ => Shown().SequenceEqual(items), "lines by " + sort);
        }

        // By name, taking the names in the comment above: К before С before Э gives croissant,
        // soup, espresso.
        await ShownAsync("name", "it-croissant", "it-soup", "it-espresso");
        // By course, the second-course soup goes last.
        await ShownAsync("course", "it-croissant", "it-espresso", "it-soup");
        var croissant = ctl.Taking.Value.Lines.Single(l => l.ItemId == "it-croissant");
        // Tapping a line's quantity opens the quantity dialog for that line. The test then checks
        // the dialog edits the croissant, whatever sorted position its line is drawn in.
        await TapAsync(till, "pos-line-qty-" + croissant.LineId);
        // The quantity dialog is drawn over the screen, not in its logical tree.
        await PartAsync(till, _ => Taking.ShellTakingTests.Find(shell, "pos-line-qty-input") is TextBox, "quantity");
        var input = (TextBox)Taking.ShellTakingTests.Find(shell, "pos-line-qty-input")!;
        // The dialog starts from the line's current quantity, 1 for the croissant.
        Assert.Equal("1", input.Text);
        input.Text = "3";
        await Taking.ShellTakingTests.TapAsync(shell, "pos-line-qty-apply");
        // Applying edits the croissant's line and no other.
        Assert.Equal(3, ctl.Taking.Value.Lines.Single(l => l.ItemId == "it-croissant").Quantity);
        // Because ShownAsync starts a new order, this checks insertion order on fresh lines: soup,
        // croissant, espresso.
        await ShownAsync("added", "it-soup", "it-croissant", "it-espresso");
    }

    [AvaloniaFact]
    public async Task APadKeyTheSaleScreenHasNoColumnForIsWarnedOfBeforeSaving()
    {
        await using var till = await SignedIn.StartAsync("design-pad-fit");
        await till.SignInAsync("manager@example.test");
        var shell = await till.ShellAsync();
        await PartAsync(till, _ => shell.Session.Controller.Taking.Value.Location is not null, "location");
        await EnterAsync(till, shell);
        // Four columns of large keys, seven keys: the ticket column fits three columns, so six cells.
        Assert.Null(shell.Design.Apply(new System.Text.Json.Nodes.JsonObject { ["op"] = "setPad", ["cols"] = 4 }));
        // Moving to int.MaxValue places the key at the end of the function pad.
        Assert.Null(shell.Design.Apply(PosDesignOp.Move("giftCardBalance", "functionPad", int.MaxValue)));
        // The view's measure of how many columns fit the current design's pad object is 3, below
        // the four asked for.
        Assert.Equal(3, shell.TakingView!.PadColsFit(shell.Design.Session!.Current["design"]!["pad"]!.AsObject()));
        // The design's own pad overflow, which the list flags and the warnings carry whatever is measured on screen.
        Assert.Equal(["giftCardBalance"], Garvora.Pos.App.Design.Commands.PosDesignEditor.Current!.Rules!.Design.Pad!.Overflow);
    }

    [AvaloniaFact]
    public async Task TheBarsWarningCountIsTheWarningsSheetsOnceTheScreenIsScanned()
    {
        await using var till = await SignedIn.StartAsync("design-warn-count");
        await till.SignInAsync("manager@example.test");
        var shell = await till.ShellAsync();
        await PartAsync(till, _ => shell.Session.Controller.Taking.Value.Location is not null, "location");
        await EnterAsync(till, shell);
        // The bar is drawn before the first scan; the count read from the scanned screen renews it.
        var vs = PosDesignViewState.For(shell.Design)!;
        // The bar shows the count on either the warnings button or the More button. Spaces are
        // removed, so a label ending "⚠ 3" becomes "⚠3". Warnings() is read on every poll, so the
        // wait ends only when the bar matches the current count.
        await PartAsync(till, c => AutomationProperties.GetAutomationId(c) is "pos-dm-warnings" or "pos-dm-more" && c is Button { Content: string t }
            && t.Replace(" ", "").EndsWith("⚠" + vs.Warnings().Count), "the sheet's count on the bar");
    }

    [AvaloniaFact]
    public async Task ListHeadersCountTheirRowsAndAnIconSearchThatFindsNothingListsNoIcons()
    {
        await using var till = await SignedIn.StartAsync("design-counts");
        await till.SignInAsync("manager@example.test");
        var shell = await till.ShellAsync();
        await PartAsync(till, _ => shell.Session.Controller.Taking.Value.Location is not null, "location");
        await EnterAsync(till, shell);
        await TapAsync(till, "pos-dm-view-list");
        // The menu's More list is off the screen, yet its header counts its rows.
        var rows = Garvora.Pos.App.Design.Commands.PosDesignEditor.Current!.Rules!.Order("menuMore").Count;
        Assert.True(rows > 0);
        // The header's text must contain the string formatted from that count with a second
        // argument of 0.
        await PartAsync(till, c => AutomationProperties.GetAutomationId(c) == "pos-dm-list-zone-menu-more" && c is Button { Content: string t }
            && t.Contains(Garvora.Pos.App.Strings.PosAppStrings.DesignModeZoneCount(rows, 0)), "menu More header with its rows");

        // The icon sheet is built directly, outside the window. Its logical children can still be
        // inspected without showing it.
        var icons = new Garvora.Pos.App.Design.Inspector.PosDesignIconSheet(Garvora.Pos.App.Design.Commands.PosDesignEditor.Current!, "newOrder", "", null);
        // Icon buttons are those whose id starts with the icon prefix; the clear button is
        // excluded.
        bool Listed() => icons.GetLogicalDescendants().OfType<Button>().Any(b => AutomationProperties.GetAutomationId(b) is { } id
            && id.StartsWith("pos-dm-icon-", StringComparison.Ordinal) && id != "pos-dm-icon-clear");
        Assert.True(Listed());
        // A search text that should match no icon name.
        icons.GetLogicalDescendants().OfType<TextBox>().First(t => AutomationProperties.GetAutomationId(t) == "pos-dm-icon-search").Text = "zzqqxx";
        // Draining the dispatcher lets the filter run before the check.
        Dispatcher.UIThread.RunJobs();
        Assert.False(Listed());
    }

    /// <summary>The manager's shell at a location where eight other tills already have their own views: the limit.
    /// One of them is routed to this till's view. In design mode, the menu bar's last item is moved to its front.</summary>
    private static async Task<(PosShell Shell, string Moved)> AtTheProfileLimitAsync(SignedIn till)
    {
        // Keeps the auth handle, which gives access to the brand's bucket and storage for the file
        // edit below.
        var auth = await till.SignInAsync("manager@example.test");
        var shell = await till.ShellAsync();
        await PartAsync(till, _ => shell.Session.Controller.Taking.Value.Location is not null, "location");
        var (bucket, path) = ((await auth.Sessions.BrandAsync()).DataBucket, "users/own-1/locations/loc-1/pos-settings.json");
        var file = System.Text.Json.Nodes.JsonNode.Parse(await auth.Storage.DownloadTextAsync(bucket, path))!;
        // Adds DeviceProfileLimit device workspaces, dev1 up to the limit, each with a numbered
        // till name and its own device id.
        for (var i = 1; i <= DesignOutbox.DeviceProfileLimit; i++)
            file["workspaces"]![$"device-dev{i}"] = new System.Text.Json.Nodes.JsonObject { ["id"] = $"device-dev{i}", ["name"] = $"Касса {i}", ["deviceId"] = $"dev{i}" };
        // Replaces the device routing so dev1 points at the default workspace, the view this till
        // is editing.
        file["workspaceRouting"]!["byDevice"] = new System.Text.Json.Nodes.JsonObject { ["dev1"] = (string?)file["workspaceRouting"]!["defaultWorkspaceId"] };
        // Writes through storage, so the shell reads the edited file when design mode opens.
        await auth.Storage.PutBytesAsync(bucket, path, System.Text.Encoding.UTF8.GetBytes(file.ToJsonString()));
        await EnterAsync(till, shell);
        var items = shell.Design.Overlay!.Registry.Items.Where(i => i.Zone == "menuBar").Select(i => i.Id).ToList();
        Assert.Null(shell.Design.Apply(PosDesignOp.Move(items[^1], "menuBar", 0)));
        // Returns the moved id so callers can check that the menuBar array starts with it.
        return (shell, items[^1]);
    }

    [AvaloniaFact]
    public async Task TheProfileLimitSheetNamesTheOtherTillsViewsByTheirNames()
    {
        await using var till = await SignedIn.StartAsync("design-limit");
        var (shell, _) = await AtTheProfileLimitAsync(till);

        shell.Design.OpenSave();
        // Choosing the shared workspace shows which other tills use that view.
        await TapAsync(till, "pos-dm-save-workspace");
        var others = await PartAsync(till, c => AutomationProperties.GetAutomationId(c) == "pos-dm-save-others", "other screens");
        // The label ends with the name of dev1's till, the one routed to this view.
        Assert.EndsWith(" Касса 1", AutomationProperties.GetName(others));
        // Saving for this device needs a new device view, which the limit refuses.
        await TapAsync(till, "pos-dm-save-device");
        await TapAsync(till, "pos-dm-save-ok");
        // The limit sheet offers one retire button per device view; dev3's id is picked.
        var retire = (Button)await PartAsync(till, c => AutomationProperties.GetAutomationId(c) == "pos-dm-save-limit-retire-device-dev3", "limit sheet");
        // Its only text is the retire label formatted with that view's name.
        Assert.Equal(Garvora.Pos.App.Strings.PosAppStrings.DesignModeSaveLimitRetire("Касса 3"), retire.GetVisualDescendants().OfType<TextBlock>().Single().Text);
    }

    /// <summary>A save the limit refused and «Назад» kept comes back at the next entry with the limit's choices, not as
    /// a conflict (nothing changed the file); retiring another till's view writes it.</summary>
    [AvaloniaFact]
    public async Task AnEditKeptAtTheProfileLimitComesBackWithTheLimitsChoicesAndRetiringAViewWritesIt()
    {
        await using var till = await SignedIn.StartAsync("design-limit-kept");
        var (shell, moved) = await AtTheProfileLimitAsync(till);
        shell.Design.OpenSave();
        await TapAsync(till, "pos-dm-save-device");
        await TapAsync(till, "pos-dm-save-ok");
        // Back closes the limit sheet but keeps the edit for this till.
        await TapAsync(till, "pos-dm-save-limit-back");

        shell.Design.OpenEntry(PosDesignVia.Command);
        // Entering again brings the kept edit back with the limit's choices, not as a conflict,
        // since nothing changed the file.
        await TapAsync(till, "pos-dm-entry-here");
        // Two taps: the first asks.
        await TapAsync(till, "pos-dm-save-limit-retire-device-dev3");
        await TapAsync(till, "pos-dm-save-limit-retire-device-dev3");
        // The kept edit is written once the outbox holds no entry for this owner, location and
        // device.
        await PartAsync(till, _ => shell.Session.DesignOutbox.Get("own-1", "loc-1", shell.Session.DeviceId) is null, "the kept edit written");
        var served = (await shell.Session.ReadDesignFileAsync("loc-1", default))!.Value.File.ToJsonString();
        Assert.DoesNotContain("device-dev3", served);
        // The moved item opens the menuBar array in the served file.
        Assert.Contains($"\"menuBar\":[\"{moved}\"", served);
    }

    /// <summary>A save at the profile limit that another till's write made stale needs «Записать поверх» and a view
    /// retired: whichever sheet comes first (the conflict at the save, or the limit when the kept edit comes back), the
    /// other follows with that choice, and the edit is written beside their change, the retired view gone.</summary>
    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task AStaleEditAtTheProfileLimitIsWrittenOnceItsOverwriteAndARetiredViewAreBothChosen(bool limitFirst)
    {
        await using var till = await SignedIn.StartAsync(limitFirst ? "design-limit-stale-kept" : "design-limit-stale");
        var (shell, moved) = await AtTheProfileLimitAsync(till);
        // The local file behind the bucket, so their write can go straight to disk.
        var path = Path.Combine(till.Dir, "cloud", "buckets", "garvora-data", "users/own-1/locations/loc-1/pos-settings.json");
        void TheirWrite()
        {
            var theirs = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path))!;
            // A change of their own that must survive the overwrite.
            theirs["precheckBillCode"] = true;
            File.WriteAllText(path, theirs.ToJsonString());
        }
        shell.Design.OpenSave();
        await TapAsync(till, "pos-dm-save-device");
        // When the limit comes first, the edit is kept at the limit and the file changes before
        // the next entry. Otherwise the file changes before OK, so the save meets the conflict
        // first.
        if (limitFirst)
        {
            await TapAsync(till, "pos-dm-save-ok");
            await TapAsync(till, "pos-dm-save-limit-back");
            TheirWrite();
            shell.Design.OpenEntry(PosDesignVia.Command);
            await TapAsync(till, "pos-dm-entry-here");
        }
        else
        {
            TheirWrite();
            await TapAsync(till, "pos-dm-save-ok");
            await TapAsync(till, "pos-dm-conflict-overwrite");
        }
        // Either way, the retire choice is confirmed with two taps.
        await TapAsync(till, "pos-dm-save-limit-retire-device-dev3");
        await TapAsync(till, "pos-dm-save-limit-retire-device-dev3");
        // In the limit-first order the conflict sheet follows the retire and needs the overwrite.
        if (limitFirst) await TapAsync(till, "pos-dm-conflict-overwrite");
        await PartAsync(till, _ => shell.Session.DesignOutbox.Get("own-1", "loc-1", shell.Session.DeviceId) is null, "the edit written");
        var served = File.ReadAllText(path);
        Assert.DoesNotContain("device-dev3", served);
        // Their flag survives, so the overwrite keeps their change beside this edit rather than
        // replacing the whole file.
        Assert.Contains("\"precheckBillCode\":true", served);
        Assert.Contains($"\"menuBar\":[\"{moved}\"", served);
    }

    /// <summary>The manager's shell, each location's file given a second view "bar" (the hall's copy), "bar" picked from
    /// the pill's sheet at loc-1.</summary>
    private static async Task<PosShell> PickedAsync(SignedIn till)
    {
        foreach (var loc in new[] { "loc-1", "loc-2" })
        {
            var path = Path.Combine(till.Dir, "cloud", "buckets", "garvora-data", $"users/own-1/locations/{loc}/pos-settings.json");
            var file = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path))!;
            // The "bar" view is a deep copy of "default", so both views start identical.
            file["workspaces"]!["bar"] = file["workspaces"]!["default"]!.DeepClone();
            File.WriteAllText(path, file.ToJsonString());
        }
        await till.SignInAsync("manager@example.test");
        var shell = await till.ShellAsync();
        // The workspace badge opens the pill's sheet, where "bar" is chosen.
        await TapAsync(till, "pos-workspace-badge");
        await TapAsync(till, "pos-workspace-option-bar");
        // The pick is in effect once the taking view's workspace id is "bar".
        await PartAsync(till, _ => shell.Session.Controller.Taking.Value.View.Workspace.Workspace?.Id == "bar", "the picked view");
        return shell;
    }

    [AvaloniaFact]
    public async Task AViewPickedFromThePillAtOneLocationIsNotShownAtAnother()
    {
        await using var till = await SignedIn.StartAsync("design-pick-location");
        var shell = await PickedAsync(till);
        // Switching location must not carry loc-1's pick over to loc-2.
        shell.Session.ChooseLocation("loc-2");
        await PartAsync(till, _ => shell.Session.Controller.Taking.Value is { Location.Id: "loc-2", View.Workspace.Workspace.Id: "default" }, "loc-2's own view");
    }

    [AvaloniaFact]
    public async Task AViewSavedForThisTillAfterAPickFromThePillIsShownAndOpensAtTheNextEntry()
    {
        await using var till = await SignedIn.StartAsync("design-pick-save");
        var shell = await PickedAsync(till);
        await EnterAsync(till, shell);
        var moved = shell.Design.Overlay!.Registry.Items.Where(i => i.Zone == "menuBar").Select(i => i.Id).Last();
        Assert.Null(shell.Design.Apply(PosDesignOp.Move(moved, "menuBar", 0)));
        // Saved with the "device" target, which gives this till its own view.
        Assert.Equal(PosDesignSaveKind.Saved, (await shell.Design.SaveAsync("device"))?.Kind);
        // The view shown now already has the moved item first in the menuBar zone.
        Assert.Equal(moved, shell.Session.Controller.Taking.Value.View.Screen.Zone("menuBar").First());
        await EnterAsync(till, shell);
        // The next design session starts from this till's device view, id "device-" plus the
        // device id.
        Assert.Equal("device-" + shell.Session.DeviceId, shell.Design.Session!.Start.Workspace);
    }

    /// <summary>An edit moved to the front of the menu bar while another till writes the location's file, then saved:
    /// the save meets the conflict.</summary>
    private static async Task<(PosShell Shell, string Moved)> SavedOnAConflictAsync(SignedIn till)
    {
        var auth = await till.SignInAsync("manager@example.test");
        var shell = await till.ShellAsync();
        await PartAsync(till, _ => shell.Session.Controller.Taking.Value.Location is not null, "location");
        await EnterAsync(till, shell);
        var moved = shell.Design.Overlay!.Registry.Items.Where(i => i.Zone == "menuBar").Select(i => i.Id).Last();
        // The edit is made before their write, so the session's starting file is stale by the time
        // of the save.
        Assert.Null(shell.Design.Apply(PosDesignOp.Move(moved, "menuBar", 0)));
        var (bucket, path) = ((await auth.Sessions.BrandAsync()).DataBucket, "users/own-1/locations/loc-1/pos-settings.json");
        var theirs = System.Text.Json.Nodes.JsonNode.Parse(await auth.Storage.DownloadTextAsync(bucket, path))!;
        theirs["precheckBillCode"] = true;
        // Their write goes through storage and sets a flag the view exposes, so a test can tell
        // when their version is in use.
        await auth.Storage.PutBytesAsync(bucket, path, System.Text.Encoding.UTF8.GetBytes(theirs.ToJsonString()));
        shell.Design.OpenSave();
        // Returns without waiting for the conflict sheet; callers wait for it or tap on it.
        await TapAsync(till, "pos-dm-save-ok");
        return (shell, moved);
    }

    /// <summary>A save another till's write made stale, its conflict sheet closed unanswered, comes back at the next
    /// entry as the conflict; «Записать поверх» writes it.</summary>
    [AvaloniaFact]
    public async Task AnEditKeptOnAConflictComesBackAsOneAndWritingItOverWritesIt()
    {
        await using var till = await SignedIn.StartAsync("design-conflict-kept");
        var (shell, moved) = await SavedOnAConflictAsync(till);
        await PartAsync(till, c => AutomationProperties.GetAutomationId(c) == "pos-dm-conflict-overwrite", "conflict sheet");
        // Closes every open sheet without answering, which keeps the edit as a pending conflict.
        shell.CloseAll<Control>();

        shell.Design.OpenEntry(PosDesignVia.Command);
        await TapAsync(till, "pos-dm-entry-here");
        // The conflict sheet comes back at entry, and overwrite writes the kept edit.
        await TapAsync(till, "pos-dm-conflict-overwrite");
        await PartAsync(till, _ => shell.Session.DesignOutbox.Get("own-1", "loc-1", shell.Session.DeviceId) is null, "the kept edit written");
        Assert.Contains($"\"menuBar\":[\"{moved}\"", (await shell.Session.ReadDesignFileAsync("loc-1", default))!.Value.File.ToJsonString());
    }

    [AvaloniaFact]
    public async Task TheirVersionTakenOnASaveConflictIsTheTillsViewAtOnce()
    {
        await using var till = await SignedIn.StartAsync("design-theirs");
        var (shell, moved) = await SavedOnAConflictAsync(till);
        // The first tap asks, the second takes theirs.
        await TapAsync(till, "pos-dm-conflict-take");
        // The first tap asks for confirmation and the second takes theirs.
        await TapAsync(till, "pos-dm-conflict-take");
        // Their flag is in the view, and the menuBar no longer starts with the moved item.
        await PartAsync(till, _ => shell.Session.Controller.Taking.Value.View is { PrecheckBillCode: true } v
            && v.Screen.Zone("menuBar").FirstOrDefault() != moved, "their version in the view");
    }
    [AvaloniaFact]
    public async Task ApprovedEditIsUndoneThenSavedAndServedByTheStandIn()
    {
        await using var till = await SignedIn.StartAsync("design-shell");
        await till.SignInAsync();
        var shell = await till.ShellAsync();
        // Local shorthands bound to this till.
        Task<Control> Part(Func<Control, bool> match, string what) => PartAsync(till, match, what);
        Task Tap(string id) => TapAsync(till, id);
        await Part(_ => shell.Session.Controller.Taking.Value.Location is not null, "location");
        var pad = shell.Models.Operator;

        shell.Design.OpenEntry(PosDesignVia.Command);
        // Whichever entry button is offered, the test then waits for the approval PIN pad.
        await Tap(shell.Design.CanDesign() ? "pos-dm-entry-here" : "pos-dm-entry-approve");
        await Part(_ => pad.Pad.Value.Request is PinPadRequest.Approve, "manager PIN pad");
        foreach (var c in "1111") pad.Digit(c);
        await pad.SubmitAsync();
        await Part(_ => shell.Design.Overlay is { } o && o.Registry.Items.Any(i => i.Zone == "menuBar"), "design mode");

        var items = shell.Design.Overlay!.Registry.Items.Where(i => i.Zone == "menuBar").Select(i => i.Id).ToList();
        // The last menuBar item is moved to the front.
        Assert.Null(shell.Design.Apply(PosDesignOp.Move(items[^1], "menuBar", 0)));
        // Undo reverts the only op, so the session is no longer dirty.
        await Tap("pos-dm-undo");
        Assert.False(shell.Design.Session!.Dirty);
        await Tap("pos-dm-view-list");
        // Switching to the list turns the view state's list flag on; switching back restores the
        // screen view.
        Assert.True(PosDesignViewState.For(shell.Design)!.ListActive);
        await Tap("pos-dm-view-screen");

        // Redo reapplies the move, so the save below writes it.
        await Tap("pos-dm-redo");
        var w = await shell.Design.SaveAsync();
        Assert.Equal(PosDesignSaveKind.Saved, w?.Kind);
        var served = await shell.Session.ReadDesignFileAsync(shell.Session.CurrentLocation!.Id, default);
        // The served file's menuBar array starts with the moved item.
        Assert.Contains($"\"menuBar\":[\"{items[^1]}\"", served!.Value.File.ToJsonString());
        // A successful save also leaves design mode.
        Assert.False(shell.Design.Active);
    }
}
