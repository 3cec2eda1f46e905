using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Design.Texts;
using Garvora.UI.Theme;

namespace Garvora.Pos.App.Ui;

/// <summary>The three choice renderings, the chooser expansion memory, the auto-mark rule, and
/// the hardware-keyboard shortcuts.</summary>
internal static class PosChoiceButtons
{
    // Floor for the arrow's width, whatever minimum the rendering asks for.
    internal const double MouseArrowDip = 36;

    // -- split: the arrow opens the list, the primary segment too when it says so ---------------

    public static UserControl Split(
        PosChoiceSpec s, PosChoiceTexts t, Func<bool> primary, Action<PosChoiceItem> pick)
    {
        var role = Ux.RoleStyle(s.Accent ? ButtonKind.Primary : ButtonKind.Normal);
        var from = new Button
        {
            Content = s.CurrentLabel, IsEnabled = s.Enabled,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Center,
            MinHeight = s.MinHeight,
        }.Pos(role);
        // Assigned again after Pos(role), so the spec's height is the last value written, whatever
        // the style step sets.
        from.MinHeight = s.MinHeight;
        AutomationProperties.SetAutomationId(from, s.CurrentTestId);
        AutomationProperties.SetName(from, t.CurrentName(s.GroupName, s.CurrentLabel));
        if (s.Accent) AutomationProperties.SetItemStatus(from, "accent");
        var more = new PosChoiceListButton
        {
            Content = "▾", IsEnabled = s.Enabled, Padding = new(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new(2, 0, 0, 0),
        }.Pos(role);
        more.MinHeight = s.MinHeight;
        // The arrow's width never drops below the mouse floor; an ArrowMinDip of 28 gives 36, one
        // of 44 gives 44.
        more.MinWidth = Math.Max(s.ArrowMinDip, MouseArrowDip);
        ToolTip.SetTip(more, t.ArrowTip);
        AutomationProperties.SetAutomationId(more, s.MoreTestId);
        AutomationProperties.SetName(more, t.ChangeName(s.GroupName));
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
        row.Children.Add(from);
        row.Children.Add(more);
        var g = Group(s, row);
        // Expand and Collapse use the same open and close as the clicks, so they keep the
        // one-list-per-group rule.
        more.Expand = () => OpenList(g, more, s, pick);
        more.Collapse = () => CloseList(g);
        more.Click += (_, _) => OpenList(g, more, s, pick);
        // The primary segment opens the list only when primary() returns true; otherwise this
        // handler does nothing.
        from.Click += (_, _) => { if (primary()) OpenList(g, more, s, pick); };
        // Hold is also the AT-less path to the list.
        PosTouch.Hold(from, () => OpenList(g, more, s, pick), () => s.Enabled);
        WireAltDown(g, () => OpenList(g, more, s, pick), () => s.Enabled);
        return g;
    }

    // -- sheet: one row that opens the list ----------------------------------------------------

    public static UserControl Sheet(PosChoiceSpec s, PosChoiceTexts t, Action<PosChoiceItem> pick)
    {
        var row = new PosChoiceListButton
        {
            Content = s.CurrentLabel + "  ▾", IsEnabled = s.Enabled,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Center,
        }.Pos(Ux.RoleStyle(s.Accent ? ButtonKind.Primary : ButtonKind.Normal));
        row.MinHeight = s.MinHeight;
        // The single row is given twice the arrow minimum, with the same floor; 28 gives 56, 16
        // gives 36.
        row.MinWidth = Math.Max(s.ArrowMinDip * 2, MouseArrowDip);
        ToolTip.SetTip(row, t.ArrowTip);
        AutomationProperties.SetAutomationId(row, s.CurrentTestId);
        AutomationProperties.SetName(row, t.CurrentName(s.GroupName, s.CurrentLabel));
        if (s.Accent) AutomationProperties.SetItemStatus(row, "accent");
        var g = Group(s, row);
        row.Expand = () => OpenList(g, row, s, pick);
        row.Collapse = () => CloseList(g);
        row.Click += (_, _) => OpenList(g, row, s, pick);
        PosTouch.Hold(row, () => OpenList(g, row, s, pick), () => s.Enabled);
        WireAltDown(g, () => OpenList(g, row, s, pick), () => s.Enabled);
        return g;
    }

    // -- pinned: a short ranked list on view, the rest behind the disclosure (the T4 pattern) --

    public static UserControl Pinned(
        PosChoiceSpec s, PosChoiceTexts t, IReadOnlyList<Control> pinned, string? moreLabel, Action<PosChoiceItem> pick)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var c in pinned) row.Children.Add(c);
        var g = Group(s, row);
        if (s.Items.Count == 0) return g;   // nothing ranked beyond the pinned row — no extra control
        // Accent outranks everything; without it, a supplied moreLabel styles the button as Ghost,
        // otherwise Normal.
        var more = new PosChoiceListButton
        {
            Content = (moreLabel ?? t.More) + "  ▾",
            IsEnabled = s.Enabled,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new(2, 0, 0, 0),
        }.Pos(Ux.RoleStyle(s.Accent ? ButtonKind.Primary : moreLabel is not null ? ButtonKind.Ghost : ButtonKind.Normal));
        more.MinHeight = s.MinHeight;
        more.MinWidth = Math.Max(s.ArrowMinDip, MouseArrowDip);
        ToolTip.SetTip(more, t.ArrowTip);
        AutomationProperties.SetAutomationId(more, s.MoreTestId);
        // With a moreLabel, the current choice sits behind the disclosure, so the name also
        // carries the current value for assistive technology.
        AutomationProperties.SetName(more, moreLabel is null
            ? PosChoiceTexts.Fill(t.MoreName, "group", s.GroupName)
            : PosChoiceTexts.Fill(t.MoreName, "group", s.GroupName) + " — " + t.CurrentName(s.GroupName, moreLabel));
        // The status reports that this button holds the current selection, keeping accent when the
        // spec asks for it.
        if (moreLabel is not null)
            AutomationProperties.SetItemStatus(more, s.Accent ? "selected;accent" : "selected");
        row.Children.Add(more);
        more.Expand = () => OpenList(g, more, s, pick);
        more.Collapse = () => CloseList(g);
        more.Click += (_, _) => OpenList(g, more, s, pick);
        PosTouch.Hold(more, () => OpenList(g, more, s, pick), () => s.Enabled);
        WireAltDown(g, () => OpenList(g, more, s, pick), () => s.Enabled);
        return g;
    }

    // -- the auto-mark: a visible mark with its undo control one step away ----------------------

    /// <summary>The visible mark beside the field keeping the POS's choice, with an individually
    /// named undo control.</summary>
    public static Control AutoMark(
        PosChoiceTexts t, string groupName, string value, double minHeight, Action undo)
    {
        var mark = new TextBlock { Text = t.AutoMark, VerticalAlignment = VerticalAlignment.Center, Margin = new(6, 0, 6, 0) };
        var undoButton = new Button { Content = "↩ " + t.AutoUndo, MinHeight = minHeight, MinWidth = Math.Max(minHeight, MouseArrowDip), VerticalContentAlignment = VerticalAlignment.Center }
            .Pos(Ux.RoleStyle(ButtonKind.Normal));
        AutomationProperties.SetAutomationId(undoButton, "pos-order-type-auto-undo");
        // The filled text serves as the undo button's name, the group's name and the tooltip, so
        // all three read the same.
        var item = PosChoiceTexts.Fill(t.AutoMarkName, "value", value);
        AutomationProperties.SetName(undoButton, t.AutoUndo + ": " + item + " (" + groupName + ")");
        undoButton.Click += (_, _) => undo();
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(mark);
        row.Children.Add(undoButton);
        var group = Ux.Group("pos-order-type-auto-mark", row, item);
        group.Margin = new(4, 2, 4, 2);
        group.HorizontalAlignment = HorizontalAlignment.Left;
        ToolTip.SetTip(group, item);
        return group;
    }

    // -- grouping, shortcuts, the open list ----------------------------------------------------

    private static UserControl Group(PosChoiceSpec s, Control content)
    {
        var group = Ux.Group(s.GroupTestId, content, s.GroupName);
        group.Margin = new(4, 2, 4, 2);
        group.HorizontalAlignment = HorizontalAlignment.Left;
        return group;
    }

    /// <summary>Alt+Down opens the group's list, in every rendering and from anywhere inside it.</summary>
    internal static void WireAltDown(Control group, Action open, Func<bool> enabled)
    {
        // Tunnel: the focused button consumes Down to move focus away, so a bubbling handler on
        // the group would never see it.
        group.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Down || (e.KeyModifiers & KeyModifiers.Alt) == 0) return;
            if (!enabled() || PosWriteGate.Current.Frozen) return;
            // Handled is set only when the list will open, so plain Down, and Alt+Down while
            // disabled or frozen, still reach the focused button.
            e.Handled = true;
            open();
        }, RoutingStrategies.Tunnel);
    }

    /// <summary>The menu, when the group's list is open — the everything-closes seatbelt's read.</summary>
    internal static ContextMenu? OpenListOf(UserControl group)
    {
        // A menu that is stored but already closed reads as no open list.
        var open = group.GetValue(ListProperty);
        return open is not null && open.IsOpen ? open : null;
    }

    private static readonly AttachedProperty<ContextMenu?> ListProperty =
        AvaloniaProperty.RegisterAttached<UserControl, ContextMenu?>("ChoiceList", typeof(PosChoiceButtons));

    private static void CloseList(UserControl group)
    {
        var open = group.GetValue(ListProperty);
        if (open is not null && open.IsOpen) open.Close();
    }

    /// <summary>The list drops DOWN from its control immediately.
    /// One open list per group; while one is open, further ▾/click does nothing.</summary>
    private static void OpenList(UserControl group, PosChoiceListButton anchor, PosChoiceSpec s, Action<PosChoiceItem> pick)
    {
        // Every path that opens a list comes through here, so the enabled flag and the frozen
        // write gate stop clicks, holds, Expand and Alt+Down alike.
        if (!s.Enabled || PosWriteGate.Current.Frozen) return;
        if (group.GetValue(ListProperty) is { IsOpen: true }) return;
        // The list is never narrower than the group and never under 160; a 120-wide group gives a
        // 160-wide list, a 240-wide group gives 240.
        var menu = new ContextMenu
        {
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            MinWidth = Math.Max(group.Bounds.Width, 160),
        };
        AutomationProperties.SetAutomationId(menu, s.ListTestId);
        AutomationProperties.SetName(menu, s.GroupName);
        foreach (var it in s.Items)
        {
            var mi = new MenuItem
            {
                Header = it.Label, IsEnabled = it.Enabled,
                MinHeight = s.MinHeight,
                ToggleType = MenuItemToggleType.Radio, IsChecked = it.Selected,
            };
            if (it.TestId is not null) AutomationProperties.SetAutomationId(mi, it.TestId);
            AutomationProperties.SetName(mi, it.Label);
            if (it.Selected) AutomationProperties.SetItemStatus(mi, "selected");
            var picked = it;
            mi.Click += (_, _) => pick(picked);
            menu.Items.Add(mi);
        }
        // Expanded follows the menu's real open state, including closes that do not come through
        // Collapse.
        menu.Opened += (_, _) => anchor.Expanded = true;
        menu.Closed += (_, _) =>
        {
            anchor.Expanded = false;
            // Clear the stored list only while it is still this menu, so a close that arrives late
            // cannot forget a newer list stored for the group.
            if (ReferenceEquals(group.GetValue(ListProperty), menu))
                group.SetValue(ListProperty, null);
            // Keyboard focus returns to the selector on close. Anchor is the list button for
            // every rendering, so this covers all three modes.
            if (anchor.IsAttachedToVisualTree() && anchor.IsEffectivelyVisible && anchor.IsEffectivelyEnabled)
                anchor.Focus();
        };
        // Stored before opening, so CloseList and OpenListOf can reach this menu while it is
        // shown.
        group.SetValue(ListProperty, menu);
        menu.Open(group);   // drops down immediately, from the group — the POS expects the list
                            // right under the control
    }
}
