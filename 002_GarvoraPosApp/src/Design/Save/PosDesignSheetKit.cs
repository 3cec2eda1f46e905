/*
 * Static helpers build parts of a sheet: a right-aligned button footer, a deferred focus move, an
 * icon row around a text label, and a two-press confirm button. Icon builds a two-child panel
 * (glyph, then text) that SetLabel recognises, and TwoStep relabels through SetLabel.
 */
using System;
using Avalonia.Controls;
using Avalonia.Threading;
using Garvora.Pos.App.Ui;
using Garvora.Pos.App.Screens;
using Garvora.Pos.Icons;
using Garvora.UI.Theme;

namespace Garvora.Pos.App.Design.Save;

internal static class PosDesignSheetKit
{
    public static Control Footer(params Control?[] buttons)
    {
        var panel = new WrapPanel { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        foreach (var b in buttons)
        {
            // Null entries are skipped, so optional buttons can be passed as null.
            if (b is null) continue;
            b.Margin = new Avalonia.Thickness(8, 4, 0, 4);
            panel.Children.Add(b);
        }
        return panel;
    }

    public static void FocusOnOpen(Control sheet, Control target)
    {
        // A handler is added on each attach; focus is checked later at Background priority.
        sheet.AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            if (TopLevel.GetTopLevel(sheet) is not null && sheet.IsKeyboardFocusWithin && target.IsEffectivelyVisible && target.IsEffectivelyEnabled)
                target.Focus(Avalonia.Input.NavigationMethod.Tab);
        }, DispatcherPriority.Background);
    }

    public static T Icon<T>(this T control, PosIconName name) where T : ContentControl
    {
        // Non-string content is left unchanged, so a second call does nothing.
        if (control.Content is not string label) return control;
        var text = new TextBlock { Text = label, TextWrapping = Avalonia.Media.TextWrapping.Wrap, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        var icon = PosActionIcon.Glyph(name, text);
        var row = new DockPanel();
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(text);
        control.Content = row;
        return control;
    }

    public static void SetLabel(Button b, string label)
    {
        // Only the text of Icon's panel changes, keeping the glyph; other content becomes plain
        // text.
        if (b.Content is Panel row && row.Children?.Count == 2 && row.Children[1] is TextBlock text)
            text.Text = label;
        else
            b.Content = label;
        Avalonia.Automation.AutomationProperties.SetName(b, label);
    }

    // First press arms, second calls run.
    public static Button TwoStep(string label, string confirm, string testId, Action run, ButtonKind kind = ButtonKind.Danger)
    {
        var armed = false;
        Button? b = null;
        // The armed flag is never reset: after the first press, every press calls run.
        b = Ux.Button(label, Ux.Id(testId), () => { if (armed) run(); else { armed = true; SetLabel(b!, confirm); b!.Classes.Remove(Ux.RoleStyle(kind)); b.Pos(Ux.RoleStyle(ButtonKind.Danger)); Ux.Res(b, Avalonia.Layout.Layoutable.MinHeightProperty, "Pos.Size.Critical"); Avalonia.Automation.AutomationProperties.SetItemStatus(b, "armed"); } }, kind, true);
        Ux.Res(b, Avalonia.Layout.Layoutable.MinHeightProperty, "Pos.Size.Target");
        return b;
    }
}
