using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Pos.Controller;
using Garvora.Pos.Taking;
using Garvora.UI.Components;
using Garvora.UI.Theme;

using Garvora.Pos.App.Ui;

namespace Garvora.Pos.App.Screens;

/// <summary>A directory list of a sheet: its head, its rows (tappable when a pick is given), an optional filter chip.</summary>
public static class PosDirectoryScreen
{
    /// <summary>The customer sheet's search hits under the given head.</summary>
    public static PosSelected<PosDirectoryView> Select(PosCustomerUi ui, string head) => new(new PosDirectoryView(head, ui.Hits));

    /// <summary>
    /// The list: the head with a refresh key, then the rows. A filter with <paramref name="tabs"/> gets a chip that
    /// turns it on and off (its first flag is the start state); a filter without tabs always applies.
    /// </summary>
    public static Control Build(PosDirectoryView view, Action requery, Action<PosDirectoryRow>? pick = null, bool head = true,
        Func<PosDirectoryRow, bool>? filter = null, IReadOnlyList<bool>? tabs = null)
    {
        var rows = new StackPanel { Spacing = 4 };
        var filterOn = tabs is null ? filter is not null : tabs.Count > 0 && tabs[0];
        void Fill()
        {
            rows.Children.Clear();
            var shown = view.Rows.Where(r => !filterOn || filter is null || filter(r)).ToList();
            if (shown.Count == 0) rows.Children.Add(Ux.Caption("—"));
            foreach (var r in shown)
            {
                var line = Ux.Column(0, Ux.Text(r.Title, "Garvora.Text.Body"));
                if (r.Detail is { Length: > 0 } d) line.Children.Add(Ux.Caption(d));
                if (pick is null)
                {
                    line.Margin = new Thickness(4, 2);
                    rows.Children.Add(Ux.Group("pos-directory-row-" + r.Key, line, r.Title));
                    continue;
                }
                var b = Ux.Button(r.Title, "pos-directory-row-" + r.Key, () => pick(r));
                b.Content = line;
                b.HorizontalAlignment = HorizontalAlignment.Stretch;
                b.HorizontalContentAlignment = HorizontalAlignment.Left;
                rows.Children.Add(b);
            }
        }
        Fill();
        var top = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 4) };
        var refresh = Ux.Button("↻", "pos-directory-requery", requery);
        DockPanel.SetDock(refresh, Dock.Right);
        top.Children.Add(refresh);
        if (filter is not null && tabs is not null)
        {
            var chip = Ux.Chip("⏱", filterOn, "pos-directory-period", () =>
            {
                filterOn = !filterOn;
                Fill();
            });
            DockPanel.SetDock(chip, Dock.Right);
            top.Children.Add(chip);
        }
        top.Children.Add(head && view.Head.Length > 0 ? Ux.Section(view.Head) : new Control());
        var column = Ux.Column(0, top, rows);
        AutomationProperties.SetItemStatus(column, "rows=" + view.Rows.Count);
        return column;
    }
}

/// <summary>The card of the ticket's customer: the caption, name, masked phone and what the card is.</summary>
public static class PosCustomerCard
{
    public sealed record View(PosTicketCustomer Customer, string Label, string Caption);

    public static PosSelected<View> Select(PosTicketCustomer customer, string label, string caption) => new(new View(customer, label, caption));

    public static Control Build(View v)
    {
        var name = string.IsNullOrWhiteSpace(v.Customer.Name) ? PosCustomer.Mask(v.Customer.Phone) : v.Customer.Name;
        var card = Ux.Column(4, Ux.Section(v.Caption), Ux.Text(name, "Garvora.Text.Body"), Ux.Caption(PosCustomer.Mask(v.Customer.Phone)),
            Ux.Caption(v.Label));
        return Ux.Group("pos-customer-card", card, name);
    }
}

/// <summary>The tabs of a search sheet: their names and the active one.</summary>
public static class PosSearchTabs
{
    public sealed record View(IReadOnlyList<string> Tabs, int Active)
    {
        public int Count => Tabs.Count;

        /// <summary>One cell per tab, in order: <paramref name="cell"/> gets the tab index and whether it is the active one.</summary>
        public IEnumerable<TapBarCell> Group(Func<int, bool> isActive, Func<int, bool, TapBarCell> cell) =>
            Enumerable.Range(0, Count).Select(i => cell(i, isActive(i)));
    }

    /// <summary>The tabs with the active index kept inside them.</summary>
    public static PosSelected<View> Select(IReadOnlyList<string> tabs, int active) =>
        new(new View(tabs, Math.Clamp(active, 0, Math.Max(0, tabs.Count - 1))));
}

/// <summary>The panes of a search sheet: a pane is a piece in the sheet's style, swapped into its host in place.</summary>
public static class PosSearchOverlay
{
    public static Control? Pane(Control owner, PosBuilt built, string? style = null) => Pane(owner, built.Content, style);

    public static Control? Pane(Control owner, Control? content, string? style = null)
    {
        if (content is null) return null;
        if (style is null) return content;
        if (content.Parent is ContentControl old) old.Content = null;
        if (content.Parent is Panel panel) panel.Children.Remove(content);
        var frame = new Border { Child = content };
        frame.Pos(style);
        return frame;
    }

    /// <summary>Shows the pane in the host (nothing — the host hides) and names the host for automation.</summary>
    public static void Swap(ContentControl host, Control? pane, string title)
    {
        if (!ReferenceEquals(host.Content, pane))
        {
            if (pane?.Parent is ContentControl old && !ReferenceEquals(old, host)) old.Content = null;
            if (pane?.Parent is Border border && !ReferenceEquals(border, host)) border.Child = null;
            host.Content = pane;
        }
        host.IsVisible = pane is not null;
        AutomationProperties.SetName(host, title);
    }
}
