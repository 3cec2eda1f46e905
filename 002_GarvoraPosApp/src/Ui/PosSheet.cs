/*
 * Builds sheets. Frame stacks a header with a title and close button, an optional footer and a
 * body that scrolls vertically by default, and hooks KeepFocus so that keyboard focus lost from
 * the sheet returns to it. IPosSheet gives sheets default hooks for Enter, Back, closing and
 * dismissal, which do nothing, return false or allow dismissal until a sheet overrides them.
 * Actions lines buttons up on the right.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garvora.Pos.App.Strings;
using System.Linq;

namespace Garvora.Pos.App.Ui;

public interface IPosSheet
{
    bool OnEnter() => false;

    bool OnBack() => false;

    void OnClosed() { }

    bool CanDismiss => true;
}

public static class PosSheet
{
    public static UserControl Frame(string title, Control body, Action close, string? testId = null, Control? footer = null, string? closeTestId = null, Control? headerExtra = null, bool scroll = true)
    {
        var title0 = Ux.IconButton("\uF36A", PosAppStrings.PosCancel, closeTestId, close);
        var header = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        header.Children.Add(Ux.Title(title));
        if (headerExtra != null) header.Children.Add(headerExtra);
        var head = Ux.Split(header, title0);
        head.Margin = new Thickness(16, 12, 8, 4);
        var panel = new DockPanel();
        // Head and footer are docked before the content is added, so the last child fills the
        // space between them.
        DockPanel.SetDock(head, Dock.Top);
        panel.Children.Add(head);
        if (footer != null)
        {
            var bottom = new Border { Child = footer, Padding = new Thickness(16, 8, 16, 12) };
            DockPanel.SetDock(bottom, Dock.Bottom);
            panel.Children.Add(bottom);
        }
        var content = new Border { Child = body, Padding = new Thickness(16, 4, 16, 16) };
        // Horizontal scrolling is disabled, so the body is laid out to the sheet's width.
        panel.Children.Add(scroll ? new ScrollViewer { Content = content, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled } : content);
        panel.Res<DockPanel>(Panel.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        // The sheet itself takes no focus or tab stop, so Tab lands on its controls.
        var sheet = new UserControl { Content = panel, IsTabStop = false, Focusable = false };
        if (testId != null) AutomationProperties.SetAutomationId(sheet, testId);
        AutomationProperties.SetName(sheet, title);
        KeepFocus(sheet);
        return sheet;
    }

    /// <summary>
    /// Если фокус покинул панель и не попал ни на один элемент в дереве - вернуть его на первый элемент панели.
    /// </summary>
    internal static void KeepFocus(Control sheet)
        => sheet.PropertyChanged += (_, e) =>
        {
            // Reacts only when focus leaves the sheet; gaining focus is ignored.
            if (e.Property != InputElement.IsKeyboardFocusWithinProperty || e.GetNewValue<bool>()) return;
            // Posted at Input priority, so the check runs after focus has moved to its new target.
            Dispatcher.UIThread.Post(() =>
            {
                if (!IsAttachedToVisualTree(sheet) || sheet.IsKeyboardFocusWithin) return;
                var focused = TopLevel.GetTopLevel(sheet)?.FocusManager?.GetFocusedElement() as Visual;
                // Focus is pulled back only when nothing, the window itself or a detached element
                // holds it; a control elsewhere in the tree keeps it.
                if (focused is null or TopLevel || !IsAttachedToVisualTree(focused)) FocusFirst(sheet);
            }, DispatcherPriority.Input);
        };

    /// <summary>Первый фокусируемый элемент внутри корня; нет - сам корень.</summary>
    public static void FocusFirst(Control root)
    {
        // Takes the first element in visual-tree order that is a tab stop, can take focus, and is
        // enabled and visible.
        var first = root.GetVisualDescendants().OfType<InputElement>()
            .FirstOrDefault(x => x.Focusable && x.IsTabStop && x.IsEffectivelyEnabled && x.IsEffectivelyVisible);
        if (first != null) first.Focus(NavigationMethod.Tab);
        else ((InputElement)root).Focus();
    }

    /// <summary>
    /// A visual counts as attached when a TopLevel can be found for it.
    /// </summary>
    static bool IsAttachedToVisualTree(this Visual v) => TopLevel.GetTopLevel(v) != null;

    public static Control Actions(params Control[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // Each button's margin is overwritten with an 8-unit left gap.
        foreach (var b in buttons) { b.Margin = new Thickness(8, 0, 0, 0); row.Children.Add(b); }
        return row;
    }
}
