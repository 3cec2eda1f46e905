/*
 * Drives the order-taking screen of a signed-in till through its headless Avalonia window. Each
 * test starts its own till, signs in, gets the shell and its controller, and waits until the menu
 * holds the items it uses. It then presses controls found by automation id and asserts on the
 * controller's Taking state or on the order file saved in the till's folder. Click runs the
 * dispatcher's queued jobs after each press, so the next lookup sees the redrawn screen.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Text.Json.Nodes;
using Garvora.Pos.App.Screens;
using Xunit;
using static Garvora.Tests.Taking.ShellTakingTests;

namespace Garvora.Tests.Taking;

/// <summary>Order taking in the signed-in till's shell (headless) over the cloud stand-in's menu.</summary>
public sealed class TakingShellTests
{
    /// <summary>
    /// Returns the first matching descendant of the given type; First throws if there is none.
    /// </summary>
    private static T Find<T>(Visual root, Func<T, bool> match) where T : Control =>
        root.GetVisualDescendants().OfType<T>().First(match);

    /// <summary>A tap, then the screen redraws as it does between two taps.</summary>
    private static void Click(Control c)
    {
        // Only a toggle inside a window gets a real pointer press; every other control gets a
        // Click event.
        if (c is ToggleButton && TopLevel.GetTopLevel(c) is Window w)
        {
            // A chip decides in its own Toggle, which only a real press and release reach.
            var at = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), w)!.Value;
            w.MouseDown(at, MouseButton.Left);
            w.MouseUp(at, MouseButton.Left);
        }
        else
        {
            c.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }
        // Runs the queued UI jobs so bindings and layout are current before the next lookup or
        // assertion.
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task TappedItemOpensItsOptionsAndTheirChoiceAddsTheLineAtItsPrice()
    {
        await using var till = await SignedIn.StartAsync("t1");
        await till.SignInAsync();
        var shell = await till.ShellAsync();
        var ctl = shell.Session.Controller;
        // The latte has to be on the menu before MenuItem can return it.
        await UntilAsync(() => ctl.MenuItem("it-latte") is not null);

        // For the latte this opens the options sheet instead of adding a line.
        ctl.OpenItemOptions(ctl.MenuItem("it-latte")!);
        await UntilAsync(() => shell.Window.GetVisualDescendants().OfType<ItemOptionsView>().Any());
        var sheet = shell.Window.GetVisualDescendants().OfType<ItemOptionsView>().Single();
        // Size L is picked through its radio button, whose automation name starts with "L ".
        Find<RadioButton>(sheet, r => AutomationProperties.GetName(r)!.StartsWith("L ")).IsChecked = true;
        Click(Find<ToggleButton>(sheet, b => AutomationProperties.GetAutomationId(b) == "pos-modifier-option-mg-milk-m-oat"));
        Click(Find<ToggleButton>(sheet, b => AutomationProperties.GetAutomationId(b) == "pos-modifier-option-mg-syrup-m-vanilla"));
        Click(Find<Button>(sheet, b => AutomationProperties.GetAutomationId(b) == "item-add"));

        var line = Assert.Single(ctl.Taking.Value.Lines);
        // The line total includes size L and both options chosen on the sheet.
        Assert.Equal(370, line.LineTotal);
        // The option names are listed in the order they were picked, milk then syrup.
        Assert.Equal("Овсяное, Ваниль", line.OptionsText());
    }

    private static async Task<Button> ButtonAsync(PosShell shell, string id)
    {
        Button? found = null;
        // Searches the tree from its end, so the last matching button wins, and only an
        // effectively enabled one counts.
        await UntilAsync(() => (found = shell.Window.GetVisualDescendants().OfType<Button>().Reverse()
            .FirstOrDefault(b => AutomationProperties.GetAutomationId(b) == id && b.IsEffectivelyEnabled)) is not null);
        // Non-null here, since the wait ends only once found has been set.
        return found!;
    }

    [AvaloniaFact]
    public async Task TicketRowStepsTheQuantityAndARemovedLineComesBackWithUndo()
    {
        await using var till = await SignedIn.StartAsync("t2");
        await till.SignInAsync();
        var shell = await till.ShellAsync();
        var ctl = shell.Session.Controller;
        await UntilAsync(() => ctl.MenuItem("it-espresso") is not null);
        // Espresso goes straight onto the ticket, and the three adds merge into one line of 3, as
        // the step down to 2 shows.
        for (var i = 0; i < 3; i++) ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);
        ctl.OpenItemOptions(ctl.MenuItem("it-croissant")!);
        // The espresso line's id names its row buttons.
        var espresso = ctl.Taking.Value.Lines[0].LineId;

        Click(await ButtonAsync(shell, "pos-line-dec-" + espresso));
        Assert.Equal(2, ctl.Taking.Value.Lines[0].Quantity);
        // Remove takes the whole line whatever its quantity.
        Click(await ButtonAsync(shell, "pos-line-remove-" + espresso));
        Assert.DoesNotContain(ctl.Taking.Value.Lines, l => l.LineId == espresso);
        Click(await ButtonAsync(shell, "pos-undo-remove-action"));
        // Undo puts the line back at its old place, before the croissant.
        Assert.Equal([espresso, ctl.Taking.Value.Lines[1].LineId], ctl.Taking.Value.Lines.Select(l => l.LineId));
        // The restored line keeps the quantity it had when removed.
        Assert.Equal(2, ctl.Taking.Value.Lines[0].Quantity);
    }

    /// <summary>The one order the cloud stand-in stored (orders/{location}/{id}.json in its data).</summary>
    private static JsonObject StoredOrder(SignedIn till) => (JsonObject)JsonNode.Parse(File.ReadAllText(
        Directory.GetFiles(Path.Combine(till.Dir, "cloud"), "*.json", SearchOption.AllDirectories)
            .Single(f => f.Contains("/orders/loc-1/"))))!;

    [AvaloniaFact]
    public async Task OrderNoteAndGuestAllergyGoWithTheSentOrder()
    {
        await using var till = await SignedIn.StartAsync("t3");
        await till.SignInAsync();
        var shell = await till.ShellAsync();
        var ctl = shell.Session.Controller;
        await UntilAsync(() => ctl.MenuItem("it-espresso") is not null);
        ctl.OpenItemOptions(ctl.MenuItem("it-espresso")!);

        // The order note is set straight through the text box's Text.
        Find<TextBox>(shell.Window, b => AutomationProperties.GetAutomationId(b) == "pos-order-notes").Text = "к окну";
        Click(await ButtonAsync(shell, "pos-guest-allergy-btn"));
        // Marks the milk allergy code before saving the allergy sheet.
        Click(await ButtonAsync(shell, "pos-guest-allergy-code-milk"));
        Click(await ButtonAsync(shell, "pos-guest-allergy-save"));
        Click(await ButtonAsync(shell, "taking-send"));
        // The send is done once the ticket is emptied and no longer submitting.
        await UntilAsync(() => ctl.Taking.Value.Lines.Count == 0 && !ctl.Taking.Value.Submitting);

        // The saved order is read back from its file for loc-1.
        var order = StoredOrder(till);
        Assert.Equal("к окну", (string?)order["notes"]);
        // The allergy is stored as a codes array under guestAllergy.
        Assert.Equal("milk", (string?)order["guestAllergy"]!["codes"]![0]);
    }

    [AvaloniaFact]
    public async Task TypedItemCodeAddsTheItemItNames()
    {
        await using var till = await SignedIn.StartAsync("t4");
        await till.SignInAsync();
        var shell = await till.ShellAsync();
        var ctl = shell.Session.Controller;
        await UntilAsync(() => ctl.MenuItem("it-espresso") is not null);

        // The "code" command under the ticket's "more" opens the code keypad; the espresso's barcode typed on it adds an espresso.
        Click(await ButtonAsync(shell, "pos-cmd-ticket-more"));
        Click(await ButtonAsync(shell, "pos-cmd-code"));
        // One key press per digit of the barcode.
        foreach (var digit in "4600000000011") Click(await ButtonAsync(shell, "pos-code-key-" + digit));
        Click(await ButtonAsync(shell, "pos-code-entry-submit"));
        await UntilAsync(() => ctl.Taking.Value.Lines.Count == 1);
        Assert.Equal("it-espresso", ctl.Taking.Value.Lines[0].ItemId);
    }
}
