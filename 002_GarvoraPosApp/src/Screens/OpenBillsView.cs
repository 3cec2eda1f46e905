using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Core.Models;
using Garvora.Orders.Logic;
using Garvora.Orders.State;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Taking;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// The open-bills browser as a sheet. Rows are the <see cref="PosOpenBills"/>
/// slice of this site's open bills; picking a bill closes the sheet and opens
/// that order. The row of the current order is shown but cannot be picked.
/// </summary>
public sealed class OpenBillsView : UserControl, IPosSheet
{
    private readonly PosShell _shell;
    private readonly PosTaking _taking;
    // Texts for the per-row item preview; expanded previews are tracked by order id.
    private readonly PosOrderPreviewTexts _ptx;
    /// <summary>
    /// Order ids compare without case here, as they do when the current row is matched in Render.
    /// </summary>
    private readonly HashSet<string> _expanded = new(StringComparer.OrdinalIgnoreCase);

    public OpenBillsView(PosShell shell, PosTaking taking)
    {
        _shell = shell;
        _taking = taking;
        _tx = PosOpenBillsTexts.ForLocale(shell.Session.Locale);
        _ptx = PosOrderPreviewTexts.ForLocale(shell.Session.Locale);

        _search = Ux.Input(Ux.Id("pos-open-orders-search"), _tx.Search);
        // Every keystroke rebuilds the whole list, chips and search-row visibility included.
        _search.TextChanged += (_, _) => Render();
        // A ✕ that empties the field and puts focus back into it.
        _clear = Ux.Button("✕", Ux.Id("pos-open-orders-search-clear"), () =>
        {
            _search.Text = "";
            _search.Focus();
        }, ButtonKind.Normal, textIcon: true);
        AutomationProperties.SetName(_clear, _tx.Clear);
        ToolTip.SetTip(_clear, _tx.Clear);
        _searchRow = Ux.Split(_search, _clear);
        // Hidden until the first Render decides from the rows and query.
        _searchRow.IsVisible = false;

        // The timer only re-renders; Render alone starts or stops it.
        _tick.Tick += (_, _) => Render();

        Content = PosSheet.Frame(OrdersStrings.OpenBillsTitle,
            Ux.Column(8, _searchRow, _chips, _list),
            () => shell.Close(this), "pos-open-bills", PrintButton());
        // Subscribing only while attached keeps the monitor from driving renders of a closed
        // sheet. Render on Loaded also catches changes made while detached.
        Loaded += (_, _) =>
        {
            shell.Session.Monitor.OrdersChanged += OnOrders;
            Render();
        };
        Unloaded += (_, _) =>
        {
            shell.Session.Monitor.OrdersChanged -= OnOrders;
            // Stopped here; the next Render restarts it if the idle rule is still set.
            _tick.Stop();
        };
    }

    /// <summary>
    /// Render rebuilds controls, so it is queued on the UI thread rather than run in the raiser's
    /// context.
    /// </summary>
    private void OnOrders(OrdersUi _) => Dispatcher.UIThread.Post(Render);

    /// <summary>Live tray label: count of this site's open bills.</summary>
    public static string MenuLabel(PosTaking taking) =>
        "🧾 " + OrdersStrings.OpenBillsMenu(
            taking.Controller.OpenBills(taking.Controller.Taking.Value.Location?.Id).Count);

    private readonly ContentControl _chips = new() { IsTabStop = false, Focusable = false };
    private readonly StackPanel _list = new();
    private readonly PosOpenBillsTexts _tx;

    // The search field; its row is shown only when PosOpenBills.ShowSearch says so.
    private readonly TextBox _search;
    // Visible only while the query is not empty.
    private readonly Button _clear;
    private readonly DockPanel _searchRow;
    // The picked kind filter, shared by every instance; null when none is picked.
    public static OpenBillKind? Kind { get; private set; }

    /// <summary>Re-renders every 30 seconds while the table idle rule is set,
    /// so the age badges stay current.</summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(30) };

    /// <summary>Up to three item lines of the bill, voided ones struck
    /// through, with a more/less toggle when further lines exist; null when
    /// the bill has no lines.</summary>
    private Control Preview(OrderSummary o)
    {
        var preview = PosOrderPreview.Of(o.ItemIds, _taking.Controller.PreviewItemName, 3);
        if (preview.Lines.Count == 0) return null;

        // A bill without an id is never expanded, and TogglePreview ignores it.
        var expanded = o.OrderId is { } key && _expanded.Contains(key);
        var col = new StackPanel { Margin = new Avalonia.Thickness(0, 0, 0, 4) };
        foreach (var line in preview.Shown(expanded))
        {
            var row = Ux.Text(PosOrderPreview.Text(line, _ptx.Unknown), "Pos.Text.Caption");
            Ux.Res<TextBlock>(row, TextBlock.ForegroundProperty, "Pos.TextSecondary");
            if (line.Void)
            {
                row.TextDecorations = TextDecorations.Strikethrough;
                row.Opacity = 0.6; // textual + glyph cues never rely on colour alone
            }
            col.Children.Add(row);
        }
        AutomationProperties.SetAutomationId(col, "pos-oo-lines-" + o.OrderId);
        AutomationProperties.SetName(col, _ptx.Aria);
        if (preview.More == 0) return col;

        // Declared first so the click lambda can reach the button it belongs to.
        Button more = null;
        more = Ux.Button(expanded ? _ptx.Less : _ptx.MoreText(preview.More),
            Ux.Id("pos-oo-more-" + o.OrderId), () => TogglePreview(o, more),
            ButtonKind.Quiet);
        more.HorizontalAlignment = HorizontalAlignment.Left; // a row button never fills
        more.Padding = new Avalonia.Thickness(8, 0, 8, 0);
        Ux.Res<Button>(more, Layoutable.MinHeightProperty, "Pos.Size.Target");
        Ux.Res<Button>(more, TemplatedControl.FontSizeProperty, "Pos.FontSize.Caption");
        Ux.Res<Button>(more, TemplatedControl.ForegroundProperty, "Pos.TextSecondary");
        return Ux.Column(0, col, more);
    }

    private void TogglePreview(OrderSummary o, Button from)
    {
        var id = o.OrderId;
        if (id is null) return;
        // Remove returns false when the id is absent, so this one line toggles.
        if (!_expanded.Remove(id)) _expanded.Add(id);
        // Read before Render, which clears the list and detaches this button.
        var wasFocused = from.IsFocused;
        Render();
        if (wasFocused) // focus returns to the rebuilt toggle of the same row
            _list.GetLogicalDescendants().OfType<Button>()
                .FirstOrDefault(b => AutomationProperties.GetAutomationId(b) == "pos-oo-more-" + id)?
                .Focus();
    }

    private void Render()
    {
        var t = _taking.Controller.Taking.Value;
        var rows = _taking.Controller.OpenBills(t.Location?.Id);
        // Null text counts as an empty query.
        var query = _search.Text ?? "";

        var show = PosOpenBills.ShowSearch(rows, query);
        _searchRow.IsVisible = show;
        _clear.IsVisible = query.Length > 0;

        // The age ticker runs only while the table idle rule is set.
        var tableIdle = PosOpenBills.TableIdleOf(t.View.AppearanceJson);
        // Only a stopped timer is started, so renders in between do not start it again.
        if (tableIdle is null) _tick.Stop();
        else if (!_tick.IsEnabled) _tick.Start();
        // One timestamp for all rows keeps their age badges consistent.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        var kinds = PosOpenBills.Kinds(rows);
        var selected = PosOpenBills.EffectiveKind(rows, Kind);
        // The chips are dropped when there is at most one kind. Tapping the selected chip passes
        // null, which clears the filter.
        _chips.Content = kinds.Count <= 1 ? null
            : Ux.Segmented(Ux.Id("pos-open-orders-kind"), OrdersStrings.BillKindLabel,
                kinds.Select(k =>
                    ($"{KindLabel(k.Kind)} · {k.Count}",
                     selected == k.Kind, (Action)(() => Pick(selected == k.Kind ? null : k.Kind)))).ToList());

        _list.Children.Clear();
        var narrowed = PosOpenBills.Rows(rows, selected);
        // The query filters within the kind slice.
        var visible = show ? PosOpenBills.Search(narrowed, query) : narrowed;
        // Two empty states: the query matched nothing inside the kind slice, or the slice holds no
        // open bills at all.
        if (visible.Count == 0 && narrowed.Count > 0)
            _list.Children.Add(Ux.Group("pos-open-orders-nothing", Ux.Muted(_tx.Nothing), _tx.Nothing));
        else if (visible.Count == 0)
            _list.Children.Add(Ux.Group("pos-open-bills-empty",
                Ux.Muted(OrdersStrings.OpenBillsEmpty), OrdersStrings.OpenBillsEmpty));
        // Returning here skips the fiscal lookup when there is nothing to show.
        if (visible.Count == 0) return;
        var awaitingFiscal = _taking.Controller.FiscalFirstAwaitingIds(t.Location?.Id);
        foreach (var o in visible)
        {
            _list.Children.Add(BillRow(o, string.Equals(o.OrderId, t.TargetOrder?.OrderId, StringComparison.OrdinalIgnoreCase),
                PosOpenBills.TimerAtTable(o, now, tableIdle),
                o.OrderId is not null && awaitingFiscal.Contains(o.OrderId)
                    ? _taking.Controller.FiscalFirstBadge(o.LocationId, o.OrderId) : null));
            // Preview returns null for a bill with no lines, so no empty preview row is added.
            if (Preview(o) is { } previewRow) _list.Children.Add(previewRow);
            _list.Children.Add(Ux.Divider());
        }
    }

    private void Pick(OpenBillKind? kind)
    {
        Kind = kind;
        Render();
    }

    private Control BillRow(OrderSummary o, bool current, PosBillTimer tm, string fiscalFirst = null)
    {
        var head = Ux.Text(PosStaleBills.Label(o), "Garvora.Text.Body",
            bold: current);
        // The check mark marks the current row in text as well as in bold weight.
        var sub = Ux.Caption(KindLabel(PosOpenBills.KindOf(o)) + (current ? " · ✓" : ""));
        var textCol = Ux.Column(2, head, sub);
        var btn = Ux.Button(Ux.Price(o.TotalAmount, _shell.Session.CurrencyOf(o.LocationId)),
            Ux.Id("pos-open-bill-" + o.OrderId), () => Open(o), ButtonKind.Normal, enabled: !current);
        Control right = btn;
        if (tm is not null)
        {
            var label = PosOpenBills.Badge(_tx, tm);
            // An idle table gets the error tone; other ages stay neutral.
            var pill = tm.Idle
                ? Ux.Pill(label, BannerTone.Error, Ux.Id("pos-oo-timer-" + o.OrderId))
                : MoneyUx.NeutralPill(label, Ux.Id("pos-oo-timer-" + o.OrderId));
            // The pill shows the short badge; assistive tech also gets the full description.
            if (pill.Child is { } t) AutomationProperties.SetHelpText(t, PosOpenBills.Describe(_tx, tm));
            pill.Margin = new Avalonia.Thickness(0, 0, 8, 0);
            right = Ux.Row(pill, btn);
        }
        if (fiscalFirst is not null)
        {
            // A warning pill left of the rest for bills awaiting fiscal processing.
            var badge = Ux.Pill("⏳ " + fiscalFirst, BannerTone.Warning,
                Ux.Id("pos-oo-fiscal-first-" + o.OrderId));
            if (badge.Child is { } label) AutomationProperties.SetName(label, fiscalFirst);
            badge.Margin = new Avalonia.Thickness(0, 0, 8, 0);
            // Final order from the left: fiscal badge, timer pill, price button.
            right = Ux.Row(badge, right);
        }
        var row = Ux.Split(textCol, right);
        row.Margin = new Avalonia.Thickness(0, 6, 0, 6);
        return row;
    }

    private void Open(OrderSummary o)
    {
        // The sheet closes before the order opens, so the order is not shown behind it.
        _shell.Close(this);
        _taking.OpenOrder(o);
    }

    private Button PrintButton()
    {
        var loc = _taking.Controller.Taking.Value.Location;
        // Without a location, or when this business type has no open-bills document, the frame
        // gets no print button.
        if (loc is null || !PosPaperDocs.ForVertical("money.open-bills", loc.BusinessType)) return null;
        Button btn = null;
        btn = Ux.Button(PosPaperDocs.Label("money.open-bills"), Ux.Id("pos-open-bills-print"), async () =>
        {
            // Disabling while printing makes repeat taps return early, so there is only one print
            // at a time.
            if (btn is null || !btn.IsEnabled) return;
            btn.IsEnabled = false;
            try
            {
                // Prints all of the site's open bills, whatever kind filter or query is showing.
                await PosPaperDocs.OpenBillsAsync(_shell.Session, loc, _taking.Controller.OpenBills(loc.Id));
            }
            finally
            {
                // Re-enabled even when printing throws.
                btn.IsEnabled = true;
            }
        }, ButtonKind.Quiet);
        return btn;
    }

    /// <summary>Internal kind-codes never show; an unknown kind reads as
    /// dine-in rather than erroring.</summary>
    internal static string KindLabel(OpenBillKind k) => k switch
    {
        OpenBillKind.Takeout => OrdersStrings.BillKindTakeout,
        OpenBillKind.Delivery => OrdersStrings.BillKindDelivery,
        OpenBillKind.Online => OrdersStrings.BillKindOnline,
        _ => OrdersStrings.BillKindDineIn,
    };

}
