using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.UI.Theme;

namespace Garvora.UI.Controls;

/// <summary>Short notes at the bottom of the window that go away by themselves.</summary>
public static class GarvoraToasts
{
    private static readonly TimeSpan Shown = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Shows <paramref name="text"/> over <paramref name="anchor"/>'s window; with an action label
    /// and handler the note carries a button for it.
    /// </summary>
    public static void Show(Visual anchor, string text, string? actionLabel = null, Action? onAction = null)
    {
        if (TopLevel.GetTopLevel(anchor) is not { } top || string.IsNullOrEmpty(text))
            return;
        var layer = OverlayLayer.GetOverlayLayer(anchor);
        if (layer is null)
            return;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        row.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 480, VerticalAlignment = VerticalAlignment.Center }.Pos("Pos.Text.Body"));
        var toast = new Border
        {
            Child = row,
            Padding = new Thickness(16, 10),
            Margin = new Thickness(0, 0, 0, 24),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
        }.Pos("Pos.Surface").Pos("Pos.Shadow.Sheet");
        if (actionLabel is not null && onAction is not null)
        {
            var act = new Button { Content = actionLabel }.Pos("Pos.Button.Tonal");
            act.Click += (_, _) =>
            {
                layer.Children.Remove(toast);
                onAction();
            };
            row.Children.Add(act);
        }
        toast.Width = double.NaN;
        layer.Children.Add(toast);
        Canvas.SetLeft(toast, Math.Max(0, (top.Bounds.Width - 520) / 2));
        Canvas.SetBottom(toast, 0);
        DispatcherTimer.RunOnce(() => layer.Children.Remove(toast), Shown);
    }
}
