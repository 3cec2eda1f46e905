using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Garvora.Orders.Hall;
using Garvora.Pos.App.Ui;

namespace Garvora.Pos.App.Screens;

/// <summary>The order screen's layout pieces that the menu area builds on (the header row of a category section).</summary>
public sealed partial class OrderTakingView
{
    /// <summary>The header row of a category section in the virtual menu: the category name.</summary>
    private Control CategoryHeader(CdnCategory category)
    {
        var title = Ux.Section(category.Name);
        title.Margin = new Thickness(4, 8, 4, 4);
        AutomationProperties.SetAutomationId(title, "pos-menu-header-" + category.Id);
        return title;
    }
}
