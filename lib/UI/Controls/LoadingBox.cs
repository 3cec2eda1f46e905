using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.UI.Theme;

namespace Garvora.UI.Controls;

/// <summary>A running progress bar shown while a list or a form loads.</summary>
public class LoadingBox : Border
{
    public LoadingBox()
    {
        Padding = new Thickness(16);
        HorizontalAlignment = HorizontalAlignment.Stretch;
        Child = new ProgressBar { IsIndeterminate = true, MinWidth = 160, HorizontalAlignment = HorizontalAlignment.Center };
    }
}

/// <summary>A centred note where a list has nothing to show.</summary>
public class EmptyState : Border
{
    private readonly TextBlock _title = new TextBlock
    {
        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        TextAlignment = Avalonia.Media.TextAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
    }.Pos("Pos.Text.Body");

    public EmptyState()
    {
        Padding = new Thickness(24);
        Child = _title;
    }

    public string? Title { get => _title.Text; set => _title.Text = value; }
}
