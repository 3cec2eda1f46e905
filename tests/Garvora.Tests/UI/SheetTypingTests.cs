using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garvora.Pos.App.Ui;
using Xunit;

namespace Garvora.Tests.UI;

public class SheetTypingTests
{
    /// <summary>A sheet scrolled down to its field, rebuilt on each key as the tax-free sheet is after a check failed:
    /// the keys land whole and the sheet stays where it was.</summary>
    [AvaloniaFact]
    public void A_field_low_in_a_sheet_that_rebuilds_on_each_key_keeps_the_keys_and_the_sheet_its_place()
    {
        var name = Ux.Input("name", "Имя как в паспорте");
        var body = new StackPanel();
        void rebuild()
        {
            body.Children.Clear();
            body.Children.Add(new Border { Height = 900 });
            body.Children.Add(Ux.Labeled("Имя как в паспорте", name));
        }
        name.TextChanged += (_, _) => rebuild();
        rebuild();
        var window = new Window { Content = PosSheet.Frame("Такс-фри", body), Width = 480, Height = 400 };
        window.Show();
        var viewer = body.FindAncestorOfType<ScrollViewer>()!;
        viewer.Offset = new Avalonia.Vector(0, 10_000);
        name.Focus();
        Dispatcher.UIThread.RunJobs();
        var at = viewer.Offset.Y;
        Assert.True(at > 500);
        foreach (var c in "JOHN SMITH")
            window.KeyTextInput(c.ToString());
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("JOHN SMITH", name.Text);
        Assert.Equal(at, viewer.Offset.Y);
        window.Close();
    }
}
