/*
 * Helpers over the headless Avalonia tree. UntilAsync polls a probe up to 1000 times, running
 * pending UI jobs and waiting 10 ms between tries, then throws a TimeoutException carrying the
 * given description. Sheet and Part find controls among the visual descendants, Part by automation
 * id, and Tap drives a button through its automation peer.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

namespace Garvora.Tests.Checkout;

/// <summary>Sheets of the headless till: wait for one, find its controls by their test id, tap a button as a reader would.</summary>
internal static class SheetUi
{
    public static async Task<T> UntilAsync<T>(Func<T?> probe, string what) where T : class
    {
        for (var i = 0; i < 1000; i++)
        {
            Dispatcher.UIThread.RunJobs();
            if (probe() is { } found) return found;
            await Task.Delay(10);
        }
        throw new TimeoutException(what);
    }

    /// <summary>
    /// True maps to an empty string, which is non-null, and that ends the polling loop.
    /// </summary>
    public static Task UntilAsync(Func<bool> done, string what) => UntilAsync(() => done() ? "" : null, what);

    public static T? Sheet<T>(Visual root) where T : Control => root.GetVisualDescendants().OfType<T>().FirstOrDefault();

    /// <summary>
    /// First throws when no control carries the id, so a missing part fails the test at once.
    /// </summary>
    public static T Part<T>(Visual sheet, string id) where T : Control =>
        sheet.GetVisualDescendants().OfType<T>().First(c => AutomationProperties.GetAutomationId(c) == id);

    public static void Tap(Visual sheet, string id)
    {
        var button = Part<Button>(sheet, id);
        // A disabled button fails the test with its id instead of being invoked.
        Assert.True(button.IsEnabled, id);
        var peer = ControlAutomationPeer.CreatePeerForElement(button);
        // Toggle buttons expose IToggleProvider and are toggled; any other button is invoked.
        if (peer is IToggleProvider chip) chip.Toggle();
        else ((IInvokeProvider)peer).Invoke();
        // Runs the jobs the tap queued, so the next read sees its effect.
        Dispatcher.UIThread.RunJobs();
    }
}
