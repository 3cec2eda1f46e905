using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Garvora.UI.Theme;

namespace Garvora.UI.Components;

/// <summary>One cell of a tap bar: its label, and what a tap does (null for the active, untappable cell).</summary>
public sealed class TapBarCell
{
    public string Label { get; init; } = "";

    /// <summary>The control the bar belongs to; a tap is ignored once it has left the window.</summary>
    public Visual? Host { get; init; }

    public Func<Task>? On { get; init; }
}

/// <summary>A row of equal-width tap targets, as tabs or a single wide action.</summary>
public static class TapBar
{
    public static Control Build(IEnumerable<TapBarCell> cells)
    {
        var grid = new UniformGrid { Rows = 1 };
        foreach (var cell in cells)
        {
            var active = cell.On is null;
            var button = new Button
            {
                Content = cell.Label,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(2, 0),
            }.Pos(active ? "Pos.Button.Tonal" : "Pos.Button.Secondary");
            AutomationProperties.SetName(button, cell.Label);
            if (cell.On is { } on)
            {
                button.Click += async (_, _) =>
                {
                    if (cell.Host is { } host && TopLevel.GetTopLevel(host) is null)
                        return;
                    await on();
                };
            }
            grid.Children.Add(button);
        }
        return grid;
    }
}
