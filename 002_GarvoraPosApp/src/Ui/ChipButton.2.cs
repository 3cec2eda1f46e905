using System;
using Avalonia.Automation.Peers;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;


namespace Garvora.Pos.App.Ui;

/// <summary>
///     A toggle that reports the click through the callback given to its
///     constructor. It never changes its own checked state: the application
///     does it, by setting <c>IsChecked</c>.
/// </summary>
public sealed class ChipButton : ToggleButton
{
    private readonly Action onToggle;

    public ChipButton(Action onToggle)
    {
        this.onToggle = onToggle;
    }

    /// <summary>
    /// Styles match by exact type, so this lets the ToggleButton theme apply to the subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(ToggleButton);

    protected override void Toggle()
    {
        // Toggle is where a click would flip the state. After the callback, IsChecked is put back
        // to the value captured before it.
        var was = IsChecked;
        onToggle();
        IsChecked = was;
    }
}
