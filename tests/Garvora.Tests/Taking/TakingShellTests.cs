using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garvora.Pos.App.Screens;
using Xunit;

namespace Garvora.Tests.Taking;

/// <summary>Order taking in the signed-in till's shell (headless) over the cloud stand-in's menu.</summary>
public sealed class TakingShellTests
{
    private static async Task UntilAsync(Func<bool> done)
    {
        for (var i = 0; i < 300 && !done(); i++)
        {
            await Task.Delay(10);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.True(done());
    }

    private static T Find<T>(Visual root, Func<T, bool> match) where T : Control =>
        root.GetVisualDescendants().OfType<T>().First(match);

    private static void Click(Control c) => c.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task TappedItemOpensItsOptionsAndTheirChoiceAddsTheLineAtItsPrice()
    {
        await using var till = await SignedIn.StartAsync("t1");
        await till.SignInAsync();
        var shell = await till.ShellAsync();
        var ctl = shell.Session.Controller;
        await UntilAsync(() => ctl.MenuItem("it-latte") is not null);

        ctl.OpenItemOptions(ctl.MenuItem("it-latte")!);
        await UntilAsync(() => shell.Window.GetVisualDescendants().OfType<ItemOptionsView>().Any());
        var sheet = shell.Window.GetVisualDescendants().OfType<ItemOptionsView>().Single();
        Find<RadioButton>(sheet, r => AutomationProperties.GetName(r)!.StartsWith("L ")).IsChecked = true;
        Click(Find<ToggleButton>(sheet, b => AutomationProperties.GetAutomationId(b) == "pos-modifier-option-mg-milk-m-oat"));
        Click(Find<ToggleButton>(sheet, b => AutomationProperties.GetAutomationId(b) == "pos-modifier-option-mg-syrup-m-vanilla"));
        Click(Find<Button>(sheet, b => AutomationProperties.GetAutomationId(b) == "item-add"));

        var line = Assert.Single(ctl.Taking.Value.Lines);
        Assert.Equal(370, line.LineTotal);
        Assert.Equal("Овсяное, Ваниль", line.OptionsText());
    }
}
