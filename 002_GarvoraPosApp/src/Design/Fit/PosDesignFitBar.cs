/*
 * Builds the design-mode top bar as a DockPanel, with a right-docked horizontal StackPanel of
 * fixed controls and a Grid of left controls that fills the rest. Arrange reads the mode's view
 * state, or falls back to PosDesignFit.Of(1366, 768) and the Screen view when there is none. It
 * then sorts the host's bar parts into left and right lists by layout mode and turns some into
 * glyph buttons in compact modes. The host's Add and Window buttons are spliced in after Redo, and
 * every button is raised to the layout's minimum target size. Parts are moved in with Detach, so
 * they can come from an earlier bar. Plate and TooSmall build a standalone warning row and the
 * too-small overlay with the same size floor.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Garvora.Pos.App.Design.ListMode;
using Garvora.Pos.App.Design.Shell;
using Garvora.Pos.App.Ui;
using Garvora.Pos.App.Strings;
using Garvora.UI.Theme;

namespace Garvora.Pos.App.Design.Fit;

/// <summary>
/// Compact bar rows for fit ladder: fixed controls stay in a right column, one stretch
/// column holds the title/sample, the more menu is a right-side sheet.
/// </summary>
public static class PosDesignFitBar
{
    /// <summary>Optional widgets contributed by the host (orders configures add/window).</summary>
    public static Func<PosDesignMode, Button?>? Add { get; set; }
    public static Func<PosDesignMode, Button?>? Window { get; set; }

    /// <summary>
    /// Builds the wide / medium / narrow bar left-to-right.
    /// </summary>
    /// <param name="mode">Owning design mode.</param>
    /// <param name="p">Base bar parts from the host.</param>
    /// <returns><see cref="DockPanel"/> with the fixed controls docked to the right.</returns>
    public static Control Arrange(PosDesignMode mode, PosDesignBarParts p)
    {
        var vs = PosDesignViewState.For(mode);
        // Without a view state every later step uses this fallback layout, so the bar still
        // builds, but the toggles stay as they are and the warnings and more buttons are left out.
        var layout = vs?.Layout ?? PosDesignFit.Of(1366, 768);
        var view = vs?.View ?? PosDesignViewKind.Screen;
        var min = layout.MinTargetDip;

        Style(p.ViewScreen, view == PosDesignViewKind.Screen);
        Style(p.ViewList, view == PosDesignViewKind.List);
        if (vs != null)
        {
            // Only enable the view toggles for a live mode state.
            p.ViewScreen.IsEnabled = true;
            p.ViewList.IsEnabled = true;
            p.ViewScreen.Click += (_, _) => vs.SetView(PosDesignViewKind.Screen);
            p.ViewList.Click += (_, _) => vs.SetView(PosDesignViewKind.List);
        }
        ToolTip.SetTip(p.ViewScreen, PosAppStrings.DesignModeViewScreen + " (Ctrl+1)");
        ToolTip.SetTip(p.ViewList, PosAppStrings.DesignModeViewList + " (Ctrl+2)");
        // Screen readers see "selected" on the active view toggle and an empty status on the
        // other.
        AutomationProperties.SetItemStatus(p.ViewScreen, view == PosDesignViewKind.Screen ? "selected" : "");
        AutomationProperties.SetItemStatus(p.ViewList, view == PosDesignViewKind.List ? "selected" : "");

        // With no view state the list is empty, so neither the warnings button nor the badge on
        // the more button appears.
        var warnings = vs?.Warnings() ?? [];
        Button? warn = null;
        // Only the wide bar shows warnings as their own button; the narrow and medium bars badge
        // the more button below.
        if (layout.Mode == PosDesignLayoutMode.Wide && warnings.Count > 0 && vs != null)
        {
            warn = Ux.Button("⚠ " + warnings.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "pos-dm-warnings", vs.OpenWarnings, tone: ButtonKind.Tonal);
            AutomationProperties.SetName(warn, PosAppStrings.DesignModeWarnings(warnings.Count));
            ToolTip.SetTip(warn, PosAppStrings.DesignModeWarnings(warnings.Count));
        }

        Button? more = null;
        if (vs != null)
        {
            // The more button needs a live view state because its sheet reads it; when it is null,
            // Opt(more) adds nothing.
            more = Ux.Button("⋯", "pos-dm-more", () => OpenMore(mode, vs, layout), tone: ButtonKind.Quiet);
            AutomationProperties.SetName(more, PosAppStrings.DesignModeMore);
            ToolTip.SetTip(more, PosAppStrings.DesignModeMore);
            if (warnings.Count > 0 && layout.Mode != PosDesignLayoutMode.Wide)
            {
                // Narrow/medium bars show warnings badged on the menu instead of inline.
                more.Content = "⋯ ⚠" + warnings.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        List<Control> left;
        List<Control> right;
        switch (layout.Mode)
        {
            // TooSmall falls through to build the narrow set, so it gets the same glyph buttons,
            // then keeps only Save on the right.
            case PosDesignLayoutMode.TooSmall:
            case PosDesignLayoutMode.Narrow:
                Icon(p.Cancel, "✕", PosAppStrings.DesignModeCancel);
                Icon(p.ViewScreen, "▦", PosAppStrings.DesignModeViewScreen);
                Icon(p.ViewList, "☰", PosAppStrings.DesignModeViewList);
                left = [p.Cancel];
                right = [Group(p), p.Undo, p.Redo];
                right.AddRange(Opt(more));
                right.Add(p.Save);
                if (layout.Mode == PosDesignLayoutMode.TooSmall) right = [p.Save];
                break;
            // Medium keeps Cancel's own content and adds Defer, which the narrow bar leaves to the
            // more sheet.
            case PosDesignLayoutMode.Medium:
                Icon(p.ViewScreen, "▦", PosAppStrings.DesignModeViewScreen);
                Icon(p.ViewList, "☰", PosAppStrings.DesignModeViewList);
                left = [p.Cancel];
                right = [Group(p), p.Undo, p.Redo];
                right.AddRange(Opt(more));
                right.Add(p.Defer);
                right.Add(p.Save);
                break;
            // Wide, and any other mode, gets the title column, Help and the inline warnings
            // button.
            default:
                left = [p.Cancel, LeftTitle(p)];
                right = [Group(p), p.Undo, p.Redo];
                right.AddRange(Opt(warn));
                right.Add(p.Help);
                right.AddRange(Opt(more));
                right.Add(p.Defer);
                right.Add(p.Save);
                break;
        }

        if (layout.Mode != PosDesignLayoutMode.TooSmall)
        {
            // Add goes directly after Redo. For a narrow right list [Group, Undo, Redo, more,
            // Save], it lands at index 3.
            if (Add?.Invoke(mode) is { } add)
            {
                if (layout.Mode == PosDesignLayoutMode.Narrow) Icon(add, "＋", PosAppStrings.DesignModeAdd);
                right.Insert(right.IndexOf(p.Redo) + 1, add);
            }
            if (Window?.Invoke(mode) is { } win)
            {
                if (layout.Mode == PosDesignLayoutMode.Narrow) Icon(win, "▤", PosAppStrings.DesignModeWindow);
                // Window also goes after Redo, but steps past an Add button found by its
                // "pos-dm-add" id. In the example above, index 3 holds Add, so Window goes to 4,
                // giving Redo, Add, Window. An Add button with another id would end up after
                // Window.
                var at = right.IndexOf(p.Redo) + 1;
                if (at < right.Count && right[at] is Button b && AutomationProperties.GetAutomationId(b) == "pos-dm-add") at++;
                right.Insert(at, win);
            }
        }
        // Raise every bar button to the layout's minimum target size; glyph buttons get the width floor too.
        foreach (var item in left.Concat(right).OfType<Button>().Concat([p.ViewScreen, p.ViewList]))
        {
            item.MinHeight = Math.Max(item.MinHeight, min);
            // Non-text content and text of at most three characters get the width floor. For
            // example, "⋯" and "▦" get it, but the badged "⋯ ⚠3" is four characters long and does
            // not.
            if (item.Content is not string text || text.Length <= 3) item.MinWidth = Math.Max(item.MinWidth, min);
        }

        var fixedSide = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var spacing = layout.Mode == PosDesignLayoutMode.Wide ? 8 : 4;
        for (var i = 0; i < right.Count; i++)
        {
            // The first fixed control gets no left margin; each later one gets 8 on the wide bar
            // and 4 otherwise.
            right[i].Margin = new Thickness(i == 0 ? 0 : spacing, 0, 0, 0);
            // An Avalonia control can only have one parent, so each control is detached before it
            // is added.
            Detach(right[i]);
            fixedSide.Children.Add(right[i]);
        }

        // Wide order: Cancel | Title Sample || views | Undo | Redo | Add | Window | Warnings | Help |
        // more | Defer | Save. The title column is the only stretch point.
        var bar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(string.Join(",", left.Select((_, i) => i == 1 ? "*" : "Auto"))),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The column string has one entry per left control: "Auto,*" for the wide Cancel and
        // title, and "Auto" alone for the compact bars.
        for (var i = 0; i < left.Count; i++)
        {
            Detach(left[i]);
            Grid.SetColumn(left[i], i);
            bar.Children.Add(left[i]);
        }
        var dock = new DockPanel { LastChildFill = true };
        // The fixed side is added first and docked right, so the title grid, added last, takes the
        // remaining width through LastChildFill.
        DockPanel.SetDock(fixedSide, Dock.Right);
        dock.Children.Add(fixedSide);
        dock.Children.Add(bar);
        // The bar's status exposes the layout code and the view code, separated by a space.
        AutomationProperties.SetItemStatus(dock, layout.Code + " " + PosDesignFit.ViewCode(view));
        return dock;
    }

    private static IEnumerable<Control> Opt(Control? e) => e == null ? [] : [e];

    /// <summary>
    /// The title takes the stretch column and the sample pill keeps its natural width to its right.
    /// </summary>
    private static Control LeftTitle(PosDesignBarParts p)
    {
        Detach(p.Title);
        Detach(p.Sample);
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(p.Title, 0);
        Grid.SetColumn(p.Sample, 1);
        grid.Children.Add(p.Title);
        grid.Children.Add(p.Sample);
        return grid;
    }

    private static void Style(Button b, bool selected)
    {
        // Both role classes are removed before one is applied, so repeated calls don't leave the
        // two styles side by side.
        b.Classes.Remove(Ux.RoleStyle(ButtonKind.Tonal));
        b.Classes.Remove(Ux.RoleStyle(ButtonKind.Normal));
        b.Pos(Ux.RoleStyle(selected ? ButtonKind.Tonal : ButtonKind.Normal));
    }

    // Compact bars carry glyphs with their name in the tip.
    private static void Icon(Button b, string glyph, string name)
    {
        b.Content = glyph;
        AutomationProperties.SetName(b, name);
        // An existing tip is kept, so the shortcut tips set in Arrange survive the switch to
        // glyphs.
        if (ToolTip.GetTip(b) == null) ToolTip.SetTip(b, name);
        b.Padding = new Thickness(0);
    }

    private static Control Group(PosDesignBarParts p)
    {
        Detach(p.ViewScreen);
        Detach(p.ViewList);
        // The margins are reset each time, so the toggles keep a 4-unit gap and don't keep a
        // spacing from an earlier bar.
        p.ViewList.Margin = new Thickness(4, 0, 0, 0);
        p.ViewScreen.Margin = new Thickness(0);
        return Ux.Group("pos-dm-view", Ux.Row(p.ViewScreen, p.ViewList), PosAppStrings.DesignModeViewScreen + " / " + PosAppStrings.DesignModeViewList);
    }

    private static void Detach(Control e)
    {
        // Only panel, content and decorator parents are handled; a control with no parent, or with
        // any other kind of parent, is left as it is.
        switch (e.Parent)
        {
            case Panel panel:
                panel.Children.Remove(e);
                return;
            case ContentControl content:
                content.Content = null;
                return;
            case Decorator decorator:
                decorator.Child = null;
                return;
        }
    }

    /// <summary>Right-side sheet with the rows the compact bar cannot show.</summary>
    private static void OpenMore(PosDesignMode mode, PosDesignViewState vs, PosDesignFitLayout layout)
    {
        mode.Shell.Open(new PosDesignMoreSheet(mode, vs, layout), "design-more", SheetPlacement.Right, 360);
    }

    /// <summary>Warning row with its action and a dismiss button.</summary>
    public static Control Plate(string text, string id, Button action, Action close, double min)
    {
        // The action and the square dismiss button both get the minimum target height. The buttons
        // are docked right, so the message text fills the space to their left.
        action.MinHeight = Math.Max(action.MinHeight, min);
        var dismiss = Ux.Button("✕", id + "-close", close, tone: ButtonKind.Quiet);
        AutomationProperties.SetName(dismiss, PosAppStrings.DesignModeActClose);
        dismiss.MinWidth = dismiss.MinHeight = min;
        dismiss.Padding = new Thickness(0);
        var actions = new DockPanel();
        var buttons = Ux.Row(action, dismiss);
        action.Margin = new Thickness(8, 0, 4, 0);
        DockPanel.SetDock(buttons, Dock.Right);
        actions.Children.Add(buttons);
        var textBlock = Ux.Text(text, "Garvora.Text.Body");
        textBlock.VerticalAlignment = VerticalAlignment.Center;
        actions.Children.Add(textBlock);
        var plate = new Border
        {
            Child = actions,
            Padding = new Thickness(12, 4, 4, 4),
            CornerRadius = new Avalonia.CornerRadius(10),
            Margin = new Thickness(0, 0, 0, 6),
        };
        Ux.Res(plate, Border.BackgroundProperty, "Pos.WarningSoft");
        return Ux.Group(id, plate, text);
    }

    /// <summary>Canvas too small for the workspace: offers entry on site or cancel.</summary>
    public static Control TooSmall(Action site, Action exit, double min)
    {
        // Only the entry-on-site button gets an automation id; the cancel button is created with
        // none. Both share the minimum target height.
        var entrySite = Ux.Button(PosAppStrings.DesignModeEntrySite, "pos-dm-entry-site", site, tone: ButtonKind.Primary);
        var cancel = Ux.Button(PosAppStrings.DesignModeCancel, null, exit);
        entrySite.MinHeight = cancel.MinHeight = min;
        entrySite.Margin = new Thickness(0, 12, 0, 0);
        cancel.Margin = new Thickness(0, 8, 0, 0);
        // The prompt is centred and capped at 440 wide, on an app-background shade that covers the
        // workspace.
        var box = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(16),
            MaxWidth = 440,
        };
        var msg = Ux.Text(PosAppStrings.DesignModeTooSmall, "Garvora.Text.Body", bold: true);
        msg.TextAlignment = Avalonia.Media.TextAlignment.Center;
        box.Children.Add(msg);
        box.Children.Add(entrySite);
        box.Children.Add(cancel);
        var shade = new Border { Child = box };
        Ux.Res(shade, Border.BackgroundProperty, "Pos.BgApp");
        return Ux.Group("pos-dm-too-small", shade, PosAppStrings.DesignModeTooSmall);
    }
}
