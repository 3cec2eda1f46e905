/*
 * Shows a dialog over a screen scaffold and checks two things: its primary button closes it only
 * once BeforePrimary allows it, and a disabled primary cannot close it at all.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Garvora.UI.Controls;
using Xunit;

namespace Garvora.Tests.UI;

public class DialogTests
{
    [AvaloniaFact]
    public async Task A_dialog_over_a_screen_closes_with_its_primary_only_when_the_form_lets_it()
    {
        var field = new TextBox();
        var scaffold = new ScreenScaffold { Content = field };
        var window = new Window { Content = scaffold };
        window.Show();

        bool valid = false;
        var dialog = new GarvoraDialog { Title = "Сумма", PrimaryText = "OK", SecondaryText = "Отмена", BeforePrimary = () => valid };
        var result = GarvoraDialogs.ShowAsync(field, dialog);
        Assert.Same(dialog, scaffold.Dialogs.Current);

        // The press is taken and returns true, yet the dialog stays open because BeforePrimary
        // returned false.
        Assert.True(dialog.TryPressPrimary());
        Assert.False(result.IsCompleted);
        valid = true;
        dialog.TryPressPrimary();
        Assert.True(await result);
        Assert.False(scaffold.Dialogs.IsOpen);

        dialog.IsPrimaryEnabled = false;
        var again = GarvoraDialogs.ShowAsync(field, dialog);
        Assert.False(dialog.TryPressPrimary());
        dialog.Close();
        // Closing without the primary completes the shown task with false.
        Assert.False(await again);
        window.Close();
    }
}
