using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Taking;
using Garvora.Orders.Hall;

namespace Garvora.Pos.App.Screens;

/// <summary>The stop-list sheet (centred modal): a search over the menu, the items currently out of sale with a "send back" button each, and the items in sale with
/// "until end of day" (secondary) and "out of stock" (primary) buttons. While a change is in flight every button is disabled.</summary>
public sealed class PosStopListSheet : UserControl, IPosSheet
{
    private readonly PosTemplateCommandTexts _st;
    private readonly Func<IReadOnlyList<CdnCategory>> _menu;
    private readonly Func<PosStopListUi> _ui;
    private readonly Action<PosStopRow, PosStopMode> _set;
    private readonly Action _closed;
    private readonly TextBox _search;
    private readonly ContentControl _list = new() { IsTabStop = false, Focusable = false };

    public PosStopListSheet(PosShell shell, PosTemplateCommandTexts st, Func<IReadOnlyList<CdnCategory>> menu, Func<PosStopListUi> ui,
        Action<PosStopRow, PosStopMode> set, Action closed, Action? print = null, string? locale = null)
    {
        _st = st; _menu = menu; _ui = ui; _set = set; _closed = closed;
        // The search prompt drops the "{items}" placeholder and always ends in a single "…".
        _search = Ux.Input(Ux.Id("pos-stop-list-search"), $"{st.StopSearch.Replace("{items}", "").TrimEnd('…', ' ')}…");
        // Every keystroke rebuilds the whole list from the current menu and ui state.
        _search.TextChanged += (_, _) => Render();
        // When printing is available, a print button sits beside the subtitle.
        var heading = Ux.Caption(st.StopSubtitle);
        var docs = new PosPrintDocsWords(locale);
        Control heading2 = heading;
        if (print is { } pr)
        {
            var printButton = Ux.Button(docs.StopListPrint, Ux.Id("stop-list-print"), pr, ButtonKind.Tonal);
            AutomationProperties.SetHelpText(printButton, docs.StopListPrintHint);
            heading2 = Ux.Split(heading, printButton);
        }
        Content = PosSheet.Frame(st.StopList,
            Ux.Column(8, heading2, _search, _list),
            () => shell.Close(this), "pos-stop-list");
        AutomationProperties.SetName(this, st.StopList);
        Loaded += (_, _) => _search.Focus();
        Render();
    }

    /// <summary>
    /// Apart from typing in the search box, this is the only way the list is rebuilt after a change
    /// lands.
    /// </summary>
    public void Refresh() => Render();
    void IPosSheet.OnClosed() => _closed();

    /// <summary>
    /// Read fresh from the ui state on every use. Any non-null id disables every action button in
    /// the list, not just the one for that item.
    /// </summary>
    private string? Busy => _ui().BusyItemId;

    private void Render()
    {
        var menu = _menu();
        var rows = PosStopList.Rows(menu);
        var column = Ux.Column(4);
        var refused = _ui().Error;
        if (refused != null) column.Children.Add(Ux.Banner(refused, BannerTone.Error, "pos-stop-list-error"));
        // An empty menu returns before the search text is read, but an error banner added above
        // still shows.
        if (rows.Count == 0)
        {
            // An empty menu is only reported; there is nothing to offer from here.
            column.Children.Add(Ux.Group("pos-stop-list-empty", Ux.Caption(_st.StopEmptyMenu)));
            _list.Content = column;
            return;
        }
        // A null search box text is treated as empty.
        var (stopped, waiting) = PosStopList.Split(rows, _search.Text ?? "");

        column.Children.Add(Ux.Section(_st.StopOutNow));
        if (stopped.Count == 0) column.Children.Add(Ux.Caption(_st.StopOutNowEmpty));
        foreach (var r in stopped) column.Children.Add(RowFor(r, Ux.Button(_st.StopRestore, Ux.Id($"pos-stop-return-{r.Item.Id}"), () => Set(r, PosStopMode.Unstop), ButtonKind.Normal, Busy == null)));

        column.Children.Add(Ux.Section(_st.StopInSale));
        // "Nothing found" appears only when the search empties both lists. The in-sale heading is
        // still shown above it.
        if (waiting.Count == 0 && stopped.Count == 0) column.Children.Add(Ux.Group("pos-stop-list-nothing", Ux.Caption(_st.StopNothingFound)));
        foreach (var r in waiting) column.Children.Add(RowFor(r, Ux.Row(
            Ux.Button(_st.StopUntilEod, Ux.Id($"pos-stop-today-{r.Item.Id}"), () => Set(r, PosStopMode.StopToday), ButtonKind.Normal, Busy == null),
            Ux.Button(_st.StopOne, Ux.Id($"pos-stop-one-{r.Item.Id}"), () => Set(r, PosStopMode.Stop), ButtonKind.Primary, Busy == null))));

        _list.Content = column;
    }

    private Control RowFor(PosStopRow r, Control actions)
    {
        // The item whose change is in flight gets a trailing " …" on its name.
        var label = Ux.Text(r.Item.Name + (Busy == r.Item.Id ? " …" : ""), "Garvora.Text.Body", null, false, true);
        label.VerticalAlignment = VerticalAlignment.Center;
        return Ux.Group($"pos-stop-row-{r.Item.Id}", Ux.Split(label, actions), r.Item.Name);
    }

    private void Set(PosStopRow row, PosStopMode mode)
    {
        // Button enabled states are fixed at render time, so a click can arrive after a change has
        // started. This guard drops it.
        if (Busy != null) return;
        _set(row, mode);
    }
}
