/*
 * Headless UI tests drive a signed-in till's shell, seeded with a named fixture, through a
 * manager's own setup of the order screen: placing commands in the "More" zone, binding keypad
 * keys, arranging tiles and categories, saving quick tiles and own buttons, and explaining a
 * disabled command. Each test starts its till, optionally edits the location's settings JSON
 * first, then builds the shell with ShellAsync. Taps go through TapAsync, which waits for the
 * control to exist and be enabled. Results are checked both on the screen and in the design file
 * read back from the cloud folder.
 */
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garvora.Pos.App.Screens;
using Garvora.Pos.Design.Model;
using Garvora.UI.Controls;
using Xunit;
using static Garvora.Tests.Checkout.SheetUi;

namespace Garvora.Tests.Taking;

/// <summary>The manager's own setup of the order screen, in the signed-in till's shell (headless): keypad bindings,
/// tile order, own buttons.</summary>
public sealed class ScreenSetupShellTests
{
    /// <summary>The location's screen file in the cloud stand-in gets <paramref name="ids"/> under "⋯ More", as the
    /// back office places a command there.</summary>
    private static void PlaceInMore(SignedIn till, params string[] ids)
    {
        // The settings file sits under the till's own directory, so each test's edits stay within
        // its own fixture.
        var file = Path.Combine(till.Dir, "cloud", "buckets", "garvora-data", "users", "own-1", "locations", "loc-1", "pos-settings.json");
        var json = JsonNode.Parse(File.ReadAllText(file))!;
        // Each step uses the null-forgiving operator, so a settings file without this path fails
        // at once with a NullReferenceException rather than silently skipping the edit.
        var more = json["workspaces"]!["default"]!["layout"]!["base"]!["design"]!["zones"]!["menuMore"]!.AsArray();
        foreach (var id in ids) more.Add(id);
        // The whole document is written back, so commands appended here are in the file by the
        // time the till loads it.
        File.WriteAllText(file, json.ToJsonString());
    }

    /// <summary>
    /// Signs in as the manager, builds the shell and waits until the order screen is usable before
    /// any test touches it.
    /// </summary>
    private static async Task<PosShell> ShellAsync(SignedIn till)
    {
        await till.SignInAsync("manager@example.test");
        var shell = await till.ShellAsync();
        // Waits for both the taking location and the espresso menu item, since most tests tap or
        // bind that dish right away.
        await UntilAsync(() => shell.Session.Controller.Taking.Value.Location is not null
            && shell.Session.Controller.MenuItem("it-espresso") is not null, "order screen");
        // Без моста касса через 4 с после входа предлагает его поставить; шторка закрывается, чтобы клавиши шли экрану.
        await TapAsync(shell, "pos-bridge-install-close");
        // Continues only once no sheet is left open, so later key presses and taps reach the order
        // screen.
        await UntilAsync(() => !shell.HasSheets, "bridge offer closed");
        return shell;
    }

    /// <summary>Taps a button of the screen or of an open sheet by its test id, once it is there.</summary>
    private static async Task TapAsync(PosShell shell, string id)
    {
        // Matches on automation id and on IsEffectivelyEnabled, so a button that is present but
        // disabled, or inside a disabled parent, keeps the wait going.
        await UntilAsync(() => shell.Window.GetVisualDescendants().OfType<Control>()
            .Any(c => Avalonia.Automation.AutomationProperties.GetAutomationId(c) == id && c.IsEffectivelyEnabled), id);
        Tap(shell.Window, id);
    }

    private static void Key(PosShell shell, Key key, PhysicalKey physical)
    {
        // Sends a press and a release with no modifiers, as one full keystroke.
        shell.Window.KeyPress(key, RawInputModifiers.None, physical, null);
        shell.Window.KeyRelease(key, RawInputModifiers.None, physical, null);
        // Runs the queued UI jobs so the key's handlers have finished before the caller checks
        // anything.
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task SeededScreenPlacesEveryCommandTheTillHandlesAndThePaySheetBlocks()
    {
        await using var till = await SignedIn.StartAsync("seed-commands");
        var shell = await ShellAsync(till);
        var screen = shell.Session.Controller.Taking.Value.View.Screen;
        // Every catalog command must be on the seeded screen and have a label other than its bare
        // id.
        Assert.All(PosDesignCatalog.Commands, id => Assert.True(screen.Shows(id) && shell.TakingView!.DesignLabel(id) != id, id));
        // These three are checked separately because they are not part of the catalog command
        // list.
        Assert.All(new[] { "shiftTasks", "tips", "quickCash" }, id => Assert.True(screen.Shows(id), id));
    }

    [AvaloniaFact]
    public async Task KeyBoundOnTheKeypadAddsItsDishAndIsListedInTheLegend()
    {
        await using var till = await SignedIn.StartAsync("keypad");
        // Put into "More" before the shell is built, so the design the till loads already has the
        // keypad command.
        PlaceInMore(till, "keypad");
        var shell = await ShellAsync(till);
        var ctl = shell.Session.Controller;

        await TapAsync(shell, "pos-cmd-menu-more");
        await TapAsync(shell, "pos-cmd-keypad");
        await TapAsync(shell, "pos-kp-add");
        // Pressed while the keypad sheet is in add mode, F5 is captured as the key to bind, not
        // run as a command.
        Key(shell, Avalonia.Input.Key.F5, PhysicalKey.F5);
        await TapAsync(shell, "pos-kp-action-dish.add");
        await TapAsync(shell, "pos-kp-arg-it-espresso");
        await TapAsync(shell, "pos-kp-save");
        await TapAsync(shell, "pos-kp-done");

        // The sheet gone, the keyboard is back on the order screen.
        await UntilAsync(() => !shell.HasSheets && shell.IsKeyboardFocusWithin, "keyboard back on the screen");
        // The same F5 now on the order screen runs the saved binding and adds one espresso line.
        Key(shell, Avalonia.Input.Key.F5, PhysicalKey.F5);
        await UntilAsync(() => ctl.Taking.Value.Lines.Count == 1, "line from F5");
        Assert.Equal("it-espresso", ctl.Taking.Value.Lines[0].ItemId);

        // F1 opens the hotkeys legend, which must list the newly bound F5.
        Key(shell, Avalonia.Input.Key.F1, PhysicalKey.F1);
        var legend = await UntilAsync(() => Sheet<PosHotkeysSheet>(shell.Window), "hotkeys legend");
        Assert.Contains(legend.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "F5");
    }

    /// <summary>The menu tiles' ids in the order the screen shows them.</summary>
    private static List<string> Tiles(PosShell shell) => shell.Window.GetVisualDescendants().OfType<Button>()
        .Select(b => Avalonia.Automation.AutomationProperties.GetAutomationId(b) ?? "")
        .Where(id => id.StartsWith("pos-tile-", StringComparison.Ordinal)).Select(id => id["pos-tile-".Length..]).ToList();

    /// <summary>
    /// Arrange mode works by taps: a tile tapped onto another takes its place, and a category's
    /// grip selects it for keyboard moves.
    /// </summary>
    [AvaloniaFact]
    public async Task TileAndCategoryMovedInArrangeModeAreSavedAtTheCloudAndReadBackFromIt()
    {
        await using var till = await SignedIn.StartAsync("arrange");
        PlaceInMore(till, "arrange");
        var shell = await ShellAsync(till);
        var ctl = shell.Session.Controller;

        await TapAsync(shell, "pos-cmd-menu-more");
        await TapAsync(shell, "pos-cmd-arrange");
        // The latte tile tapped onto the espresso takes its place; the goods category picked by its grip goes first with Home.
        await TapAsync(shell, "pos-tile-it-latte");
        await TapAsync(shell, "pos-tile-it-espresso");
        await TapAsync(shell, "pos-category-grip-cat-goods");
        // Home only reaches the arranged strip once keyboard focus is inside the shell, so the
        // test waits for that first.
        await UntilAsync(() => shell.IsKeyboardFocusWithin, "keyboard on the screen");
        Key(shell, Avalonia.Input.Key.Home, PhysicalKey.Home);
        await TapAsync(shell, "pos-arrange-done");

        // The location file the cloud stand-in keeps, and the screen's view read back from it.
        await UntilAsync(() => ctl.Taking.Value.View.TileOrder.FirstOrDefault() == "it-latte"
            && ctl.Taking.Value.View.CategoryOrder.Values.FirstOrDefault()?.FirstOrDefault() == "cat-goods", "order read back from the cloud");
        var file = (await shell.Session.ReadDesignFileAsync("loc-1", default))!.Value.File;
        // The stored file itself must start with latte in the tile order and with the goods
        // category in the category order.
        Assert.Equal(("it-latte", "cat-goods"), ((string?)file["tileOrder"]![0], (string?)file["categoryOrder"]![""]![0]));
        // The goods category now comes first, so its tile leads, then latte and then espresso,
        // since latte took espresso's place.
        await UntilAsync(() => Tiles(shell).Take(3).SequenceEqual(["it-grinder", "it-latte", "it-espresso"]), "the goods, then latte before espresso");
    }

    [AvaloniaFact]
    public async Task LineSavedAsAQuickTileIsStoredAtTheCloudAndItsTileAddsTheLineAgain()
    {
        await using var till = await SignedIn.StartAsync("quick-tile");
        PlaceInMore(till, "quickTileSave");
        var shell = await ShellAsync(till);
        var ctl = shell.Session.Controller;

        // One espresso goes on the ticket first; the quick tile is saved from this line.
        await TapAsync(shell, "pos-tile-it-espresso");
        await TapAsync(shell, "pos-cmd-menu-more");
        await TapAsync(shell, "pos-cmd-quick-tile-save");
        var dialog = await UntilAsync(() => Sheet<GarvoraDialog>(shell.Window), "quick tile dialog");
        // Sets the tile's quantity to 2 before confirming the dialog.
        Part<TextBox>(dialog, "pos-quick-tile-save-qty").Text = "2";
        Assert.True(dialog.TryPressPrimary());

        await TapAsync(shell, "pos-quick-menu-tab-1");
        var tile = await UntilAsync(() => shell.Window.GetVisualDescendants().OfType<Button>().Select(b => Avalonia.Automation.AutomationProperties.GetAutomationId(b))
            .FirstOrDefault(id => id?.StartsWith("pos-quick-menu-item-qt-", StringComparison.Ordinal) == true), "the saved tile");
        var file = (await shell.Session.ReadDesignFileAsync("loc-1", default))!.Value.File;
        // The part of the button id after the prefix is the quick tile's key in the stored file,
        // which must point at espresso.
        Assert.Equal("it-espresso", (string?)file["quickTiles"]![tile["pos-quick-menu-item-qt-".Length..]]!["itemId"]);

        await TapAsync(shell, tile);
        // One espresso from the first tap plus two from the quick tile gives a quantity sum of 3.
        await UntilAsync(() => ctl.Taking.Value.Lines.Sum(l => l.Quantity) == 3, "two more espressos");
    }

    [AvaloniaFact]
    public async Task OwnButtonMadeInDesignModeIsSavedAndAddsItsDish()
    {
        await using var till = await SignedIn.StartAsync("own-button");
        var shell = await ShellAsync(till);
        var ctl = shell.Session.Controller;

        // Design mode is opened straight through the design model, as a command entry, not through
        // a visible button.
        shell.Design.OpenEntry(Garvora.Pos.Design.Session.PosDesignVia.Command);
        await TapAsync(shell, "pos-dm-entry-here");
        await TapAsync(shell, "pos-dm-add");
        await TapAsync(shell, "pos-dm-lib-own");
        await TapAsync(shell, "pos-dm-cb-kind-dish");
        await TapAsync(shell, "pos-dm-cb-ref-it-espresso");
        // Next is tapped twice to go through two steps of the own-button wizard before the zone is
        // chosen.
        await TapAsync(shell, "pos-dm-cb-next");
        await TapAsync(shell, "pos-dm-cb-next");
        await TapAsync(shell, "pos-dm-cb-zone-menu-bar");
        await TapAsync(shell, "pos-dm-cb-done");
        // The saved result must be of kind Saved; a null result fails this check as well.
        Assert.Equal(Garvora.Pos.Design.Write.PosDesignSaveKind.Saved, (await shell.Design.SaveAsync())?.Kind);
        var served = (await shell.Session.ReadDesignFileAsync("loc-1", default))!.Value.File.ToJsonString();
        // ToJsonString writes compact JSON, so the kind and ref pair shows up with no spaces
        // between its parts.
        Assert.Contains("\"kind\":\"dish\",\"ref\":\"it-espresso\"", served);
        await UntilAsync(() => !shell.Design.Active, "design mode left");
        // Own buttons get generated ids, so the test takes the first menu-bar command whose id has
        // the own-button prefix.
        var id = await UntilAsync(() => shell.Window.GetVisualDescendants().OfType<Button>().Select(b => Avalonia.Automation.AutomationProperties.GetAutomationId(b))
            .FirstOrDefault(i => i?.StartsWith("pos-cmd-cb_", StringComparison.Ordinal) == true), "own button on the menu bar");
        await TapAsync(shell, id);
        await UntilAsync(() => ctl.Taking.Value.Lines.Count == 1, "espresso from the own button");
        Assert.Equal("it-espresso", ctl.Taking.Value.Lines[0].ItemId);
    }

    [AvaloniaFact]
    public async Task DisabledCommandOfTheMoreSheetSaysWhyWhenTapped()
    {
        await using var till = await SignedIn.StartAsync("explain");
        var shell = await ShellAsync(till);

        // No shift is open, so the X report is off; a tap on it closes the sheet and says why.
        await TapAsync(shell, "pos-cmd-menu-more");
        // No shift is opened in this fixture, so the X report button in the commands sheet is
        // expected to be disabled.
        var sheet = await UntilAsync(() => Sheet<PosCommandsSheet>(shell.Window), "commands sheet");
        var xReport = Part<Button>(sheet, "pos-cmd-x-report");
        Assert.False(xReport.IsEnabled);
        // Forces a render tick so the button's bounds are laid out before its centre is worked
        // out.
        Avalonia.Headless.AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        // TapAsync cannot be used here, since it waits for the control to be enabled; the click
        // goes to the button's centre point in window coordinates instead.
        var at = xReport.TranslatePoint(new Point(xReport.Bounds.Width / 2, xReport.Bounds.Height / 2), shell.Window)!.Value;
        shell.Window.MouseDown(at, MouseButton.Left);
        shell.Window.MouseUp(at, MouseButton.Left);
        // Runs the queued UI jobs so the tap's handling, the flash message and the sheet closing,
        // is done before the asserts.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(Garvora.Pos.App.Strings.PosAppStrings.PosShiftClosedChip, shell.Session.Flash.Value);
        Assert.Null(Sheet<PosCommandsSheet>(shell.Window));
    }
}
