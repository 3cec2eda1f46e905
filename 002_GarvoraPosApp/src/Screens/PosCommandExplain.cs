using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// Explain-and-open for disabled commands: WHY the command is unavailable is given
/// as a hover tip, an a11y HelpText and a transparent capture layer over the
/// disabled control (which receives no pointer events itself); a tap on the layer
/// calls the caller's <c>show</c>.
/// </summary>
public static class PosCommandExplain
{
    public static Control Wrap(Button b, string why, Action show)
    {
        ToolTip.SetTip(b, why);
        ToolTip.SetShowOnDisabled(b, true);
        AutomationProperties.SetHelpText(b, why);
        // The transparent background makes the border hit-testable over the disabled button. It
        // takes over the button's margin and alignment, so the layout does not shift.
        var box = new Border { Background = Brushes.Transparent, Child = b,
            Margin = b.Margin, HorizontalAlignment = b.HorizontalAlignment, VerticalAlignment = b.VerticalAlignment };
        ToolTip.SetTip(box, why);
        // Zeroed so the margin now held by the border is not applied twice.
        b.Margin = new Thickness(0);
        // Marked handled so the tap stops at the layer.
        box.PointerReleased += (_, e) => { e.Handled = true; show(); };
        return box;
    }
}
