using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Garvora.UI.Theme;

namespace Garvora.Pos.App.Design.Inspector;

/// <summary>A setting shown as a chip row: one of several, the selected one checked. Styled through the Pos.Chip
/// theme key.</summary>
internal sealed class PanelChip : ToggleButton
{
    /// <summary>
    /// Without this, Avalonia would look up a style keyed to PanelChip; pointing it at ToggleButton
    /// lets the ToggleButton theme apply.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(ToggleButton);
    protected override void Toggle() { }     // a setting has no toggle state of its own; the selection is one-of-several, applied in code

    /// <summary>
    /// The checked state comes only from selected, and a click never flips it, so run has to apply
    /// the choice.
    /// </summary>
    public static PanelChip Of(string label, bool selected, string id, Action run)
    {
        var c = new PanelChip { Content = label, IsChecked = selected, Margin = new Thickness(0, 0, 6, 6) };
        c.Pos("Pos.Chip");
        AutomationProperties.SetAutomationId(c, id);
        AutomationProperties.SetName(c, label);
        c.Click += (_, _) => run();
        return c;
    }
}
