/*
 * Shows a summary of the current shift for one location. It loads saved receipts through the
 * source, computes totals with DaySummaryCalc and rebuilds the whole content whenever its state
 * changes. ReloadAsync cancels the previous load through the shared token source, renders a
 * loading state, awaits the receipts and renders again. Switching tabs only changes the wanted
 * scope and re-renders from the data already loaded. Staff names are fetched lazily from inside
 * Render. A print button appears when the printer gives a label for the shown scope.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Core.Support;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.DaySummary;
using Garvora.UI.Localization;
using Garvora.UI.Theme;

namespace Garvora.Pos.App.Screens;

/// <summary>«Сегодня» — сводка смены. Строится из сохранённых чеков.</summary>
internal sealed class DaySummaryView : UserControl
{
    private readonly DaySummaryTexts _t;
    private readonly DaySummaryViewArgs _a;
    private readonly DaySummarySource _source;
    private readonly ICoreLog? _log;
    /// <summary>
    /// The scope picked with the tabs. It starts at the enum's default value and is never used
    /// directly, only through Scope.
    /// </summary>
    private DaySummaryScope _wanted;
    /// <summary>
    /// The last finished load. It stays null until the first load ends, and a cancelled load leaves
    /// it untouched.
    /// </summary>
    private DaySummaryLoad? _load;
    /// <summary>
    /// A cancelled load returns without clearing this flag, so the newer load that cancelled it is
    /// the one that resets it.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// The token source of the newest load. Staff-name fetches take its token too, so a reload or
    /// unloading the view cancels both.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>Имена сотрудников. Загружаются один раз, когда в сводке есть строки по сотрудникам.</summary>
    private readonly Func<CancellationToken, Task<IReadOnlyDictionary<string, string>>>? _staffNames;
    /// <summary>
    /// Names keyed by staff sub. Null until a fetch succeeds.
    /// </summary>
    private IReadOnlyDictionary<string, string>? _names;
    private bool _namesAsked;
    private readonly PosDaySummaryPrint? _print;
    /// <summary>
    /// The snapshot that the print button prints. It is only non-null while a computed summary is
    /// on screen.
    /// </summary>
    private PosDaySummaryPrintView? _shown;
    /// <summary>
    /// Blocks further clicks while a print is awaited.
    /// </summary>
    private bool _printing;

    public DaySummaryView(DaySummaryTexts t, DaySummaryViewArgs a, DaySummarySource source,
        ICoreLog? log = null, Func<CancellationToken, Task<IReadOnlyDictionary<string, string>>>? staffNames = null,
        PosDaySummaryPrint? print = null)
    {
        _print = print;
        _t = t;
        _a = a;
        _source = source;
        _log = log;
        _staffNames = staffNames;
        IsTabStop = false;
        Focusable = false;
        MinWidth = 520;
        MaxWidth = 760;
        // Cancels the running load and any name fetch; their results are then discarded.
        Unloaded += (_, _) => _cts?.Cancel();
        // The first render happens before any load starts, so the body shows the loading text.
        Render();
        _ = ReloadAsync();
    }

    /// <summary>
    /// The scope actually shown, derived from the wanted scope and the viewer's access; tabs,
    /// titles and the print id all use it.
    /// </summary>
    private DaySummaryScope Scope => DaySummaryCalc.EffectiveScope(_wanted, _a.Access);

    internal async Task ReloadAsync()
    {
        _cts?.Cancel();
        // The local copy keeps the check below tied to this load's token even after a newer reload
        // replaces _cts.
        CancellationTokenSource cts = _cts = new CancellationTokenSource();
        _loading = true;
        // This render shows the loading text and disables the refresh and print buttons.
        Render();
        DaySummaryLoad load;
        try { load = await _source.LoadAsync(_a.LocationId, cts.Token); }
        catch (OperationCanceledException) { return; }
        // Catches a load that finished normally but was cancelled while awaiting.
        if (cts.IsCancellationRequested) return;
        // Неудачная загрузка показывается как ошибка, а не как вечное «Загружаем…».
        if (load.Failed) _log?.Warn("day-summary", "чеки для «Сегодня» не загрузились");
        _load = load;
        _loading = false;
        Render();
    }

    /// <summary>
    /// With HideMoney set, every amount in totals, tooltips, staff rows and top items shows as
    /// dots.
    /// </summary>
    private string Money(double n) => _a.Access.HideMoney ? "•••" : Ux.Price(n, _a.Currency);

    private string Clock(DateTimeOffset at)
    {
        // Falls back to the machine's local zone when the configured zone can't be resolved.
        TimeZoneInfo zone = DaySummaryCalc.Zone(_a.TimeZone) ?? TimeZoneInfo.Local;
        return TimeZoneInfo.ConvertTime(at, zone).ToString("HH:mm", GarvoraLanguage.Culture);
    }

    /// <summary>
    /// Builds a fresh panel each time and replaces Content, so no control survives from one render
    /// to the next.
    /// </summary>
    private void Render()
    {
        StackPanel box = Ux.Column(10);
        // Cleared first so that a loading or error state never leaves an older snapshot printable.
        _shown = null;
        if (_load != null && !_load.Failed)
        {
            TimeZoneInfo zone = DaySummaryCalc.Zone(_a.TimeZone) ?? TimeZoneInfo.Local;
            string day = TimeZoneInfo.ConvertTime(_load.At, zone).ToString("ddd, d MMMM", GarvoraLanguage.Culture);
            // Two fills in a row: "day" is replaced first, then "t" is replaced with the load
            // time.
            box.Children.Add(Ux.Caption(DaySummaryTexts.Fill(DaySummaryTexts.Fill(_t.Subtitle, "day", day),
                "t", Clock(_load.At))));
        }
        box.Children.Add(Tabs());
        if (_a.Access.HideMoney)
            box.Children.Add(Ux.Banner(_t.Hidden, BannerTone.Info, Ux.Id("pos-day-summary-hidden")));
        // Loading is checked first, so during a reload the previous data is hidden behind the
        // loading text.
        if (_loading || _load == null) box.Children.Add(Ux.Muted(_t.Loading));
        else if (_load.Failed || _load.Receipts == null)
        {
            box.Children.Add(Ux.Banner(_t.LoadError, BannerTone.Error, Ux.Id("pos-day-summary-error")));
            Button retry = Ux.Button(_t.Retry, Ux.Id("pos-day-summary-retry"), () => _ = ReloadAsync(),
                ButtonKind.Primary, true);
            retry.HorizontalAlignment = HorizontalAlignment.Right;
            box.Children.Add(retry);
        }
        else
        {
            if (_load.Stale) box.Children.Add(Ux.Banner(_t.Stale, BannerTone.Warning, Ux.Id("pos-day-summary-stale")));
            // Recomputed on every render, including tab switches and the render after names
            // arrive; no result is cached.
            DaySummaryResult s = DaySummaryCalc.Compute(new DaySummaryInput(
                _load.Receipts, _a.TimeZone, _load.At, Scope, _a.ViewerSub, _a.SessionSub));
            // Captures _names as they are now; the render that follows a name fetch rebuilds the
            // snapshot with the names.
            _shown = new PosDaySummaryPrintView(s, Scope, _load.At, _load.Stale, _a.Access.HideMoney, _names);
            if (!s.HasSales)
                box.Children.Add(Ux.Group("pos-day-summary-empty",
                    Ux.Muted(Scope == DaySummaryScope.Mine ? _t.EmptyMine : _t.Empty), null));
            else
            {
                box.Children.Add(Totals(s));
                if (s.Pending > 0) box.Children.Add(Ux.Banner(
                    DaySummaryTexts.Fill(_t.Pending, "n", s.Pending.ToString(System.Globalization.CultureInfo.CurrentCulture)),
                    BannerTone.Info, Ux.Id("pos-day-summary-pending")));
                box.Children.Add(Hours(s));
                if (s.Top.Count > 0) box.Children.Add(Top(s));
                if (s.ShowStaff(Scope)) box.Children.Add(Staff(s));
                // If LastAt doesn't parse, the last-receipt caption is left out.
                if (DaySummaryCalc.ParseAt(s.LastAt) is { } last)
                    box.Children.Add(Ux.Caption(DaySummaryTexts.Fill(_t.Last, "t", Clock(last))));
            }
        }
        box.Children.Add(Ux.Caption(_t.NotReport));
        Button refresh = Ux.Button(_t.Refresh, Ux.Id("pos-day-summary-refresh"),
            () => _ = ReloadAsync(), ButtonKind.Quiet, !_loading);
        refresh.HorizontalAlignment = HorizontalAlignment.Right;
        // The print button is only shown when a summary was computed and the printer returns a
        // label for that scope.
        box.Children.Add(_shown is { } shown && _print?.Label(shown.Scope) is { } printLabel
            ? Ux.Row(refresh, PrintButton(printLabel, shown))
            : refresh);

        // Caps the height at 640 and scrolls the rest vertically.
        ScrollViewer scroll = new() { Content = box, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 640 };
        Content = scroll;
    }

    private Button PrintButton(string label, PosDaySummaryPrintView shown)
    {
        // The element id differs by scope, so each print button has its own id.
        string id = shown.Scope == DaySummaryScope.Location ? "pos-day-summary-print" : "pos-day-summary-print-mine";
        return Ux.Button(label, Ux.Id(id), async () =>
        {
            if (_printing || _print == null) return;
            _printing = true;
            // The finally clears the flag even if Print throws, so the button works again after a
            // failure.
            try { await _print.Print(shown); } finally { _printing = false; }
        }, ButtonKind.Quiet, !_loading);
    }

    /// <summary>
    /// The Mine chip is always shown; the Location chip only appears when access allows it. The
    /// highlight follows the effective scope.
    /// </summary>
    private Control Tabs()
    {
        WrapPanel row = new();
        row.Children.Add(Ux.Chip(_t.TabMine, Scope == DaySummaryScope.Mine,
            Ux.Id("pos-day-summary-tab-mine"), () => Pick(DaySummaryScope.Mine)));
        if (_a.Access.CanLocation)
            row.Children.Add(Ux.Chip(_t.TabLocation, Scope == DaySummaryScope.Location,
                Ux.Id("pos-day-summary-tab-location"), () => Pick(DaySummaryScope.Location)));
        foreach (Control c in row.Children) c.Margin = new Thickness(0, 0, 6, 0);
        return Ux.Group("pos-day-summary-tabs", row, _t.TabMine + " / " + _t.TabLocation);
    }

    /// <summary>
    /// Only re-renders from the current load; no new request is made.
    /// </summary>
    private void Pick(DaySummaryScope scope)
    {
        _wanted = scope;
        Render();
    }

    // ---- части ----

    private static Border Surface(Control child) => new Border
    {
        Child = child, Padding = new Thickness(12, 10), Margin = new Thickness(0, 0, 8, 8), MinWidth = 140
    }.Pos("Pos.Surface");

    private static Border Stat(string label, string value, string? sub = null)
    {
        StackPanel inner = Ux.Column(2, Ux.Caption(label), Ux.Text(value, "Pos.Text.Price"));
        if (sub != null) inner.Children.Add(Ux.Caption(sub));
        return Surface(inner);
    }

    /// <summary>
    /// The average shows a dash when the calculation gives none. The refund total is negated before
    /// formatting.
    /// </summary>
    private Control Totals(DaySummaryResult s)
    {
        string Plain(int c) => DaySummaryTexts.Fill(_t.Checks, "n", c.ToString(System.Globalization.CultureInfo.CurrentCulture));
        WrapPanel row = new();
        row.Children.Add(Stat(_t.Sales, Money(s.Sales.Total), Plain(s.Sales.Count)));
        row.Children.Add(Stat(_t.AvgCheck, s.AvgCheck is { } a ? Money(a) : "—"));
        // Refunds and the net figure only appear when there is at least one refund.
        if (s.Refunds.Count > 0) row.Children.Add(Stat(_t.Refunds, Money(-s.Refunds.Total),
            Plain(s.Refunds.Count) + " · " + _t.Net + " " + Money(s.Net)));
        // The label reads as "my tips" in the Mine scope.
        row.Children.Add(Stat(Scope == DaySummaryScope.Mine ? _t.MyTips : _t.Tips, Money(s.Tips)));
        if (s.Prepayments.Count > 0) row.Children.Add(Stat(_t.Prepayments, Money(s.Prepayments.Total), Plain(s.Prepayments.Count)));
        return Ux.Group("pos-day-summary-totals", row, _t.Sales);
    }

    /// <summary>
    /// Draws one column per hour, each scaled by its share from BarShare. For example, a share of
    /// 0.5 gives 96 × 0.5 = 48 px.
    /// </summary>
    private Control Hours(DaySummaryResult s)
    {
        StackPanel bars = new() { Orientation = Orientation.Horizontal };
        foreach (DaySummaryHour h in s.Hours)
        {
            double share = DaySummaryCalc.BarShare(h, s.Hours, _a.Access.HideMoney);
            Border bar = new()
            {
                Width = 22, Height = System.Math.Max(2, 96 * share), VerticalAlignment = VerticalAlignment.Bottom,
                CornerRadius = new CornerRadius(3)
            };
            // The peak hour is drawn in the accent colour.
            Ux.Res(bar, Border.BackgroundProperty, h.Hour == s.PeakHour ? "Pos.Accent" : "Pos.Border");
            // Two digits in the invariant culture, so 9 becomes "09".
            TextBlock label = Ux.Caption(h.Hour.ToString("00", System.Globalization.CultureInfo.InvariantCulture));
            label.HorizontalAlignment = HorizontalAlignment.Center;
            StackPanel col = new() { Margin = new Thickness(0, 0, 4, 0) };
            ToolTip.SetTip(col, DaySummaryCalc.HourLabel(h.Hour) + " · " + Money(h.Total) + " · "
                + DaySummaryTexts.Fill(_t.Checks, "n", h.Count.ToString(System.Globalization.CultureInfo.CurrentCulture)));
            // Each bar sits in a fixed 96 px box and is aligned to the bottom, so all bars grow up
            // from a shared baseline.
            col.Children.Add(new Border { Height = 96, Child = bar });
            col.Children.Add(label);
            bars.Children.Add(col);
        }
        StackPanel box = Ux.Column(4, Ux.Section(_t.ByHour), new ScrollViewer
        {
            Content = bars, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        if (s.PeakHour is { } peak) box.Children.Add(Ux.Caption(DaySummaryTexts.Fill(_t.Peak, "h", DaySummaryCalc.HourLabel(peak))));
        return Ux.Group("pos-day-summary-hours", Surface(box), _t.ByHour);
    }

    private Control Staff(DaySummaryResult s)
    {
        // Staff runs inside Render, and LoadNamesAsync calls Render again. Setting the flag before
        // starting the fetch keeps that second render from starting another one, so names are
        // requested once per view unless a fetch is cancelled.
        if (s.StaffLines && !_namesAsked && _staffNames != null)
        {
            _namesAsked = true;
            _ = LoadNamesAsync();
        }
        string title = Scope == DaySummaryScope.Location ? _t.ByStaff : _t.ByStaffMine;
        StackPanel box = Ux.Column(4, Ux.Section(title));
        foreach (DaySummaryStaffRow r in s.Staff)
        {
            // A loaded name wins over the row's own name, and a dash is used when both are missing
            // or empty.
            string person = _names?.GetValueOrDefault(r.Sub) is { Length: > 0 } name ? name
                : r.Name is { Length: > 0 } n ? n : "—";
            List<string> money = [];
            // Services, goods and till amounts are only listed when they are non-zero.
            if (r.Services != 0) money.Add("✂ " + _t.StaffServices + " " + Money(r.Services));
            if (r.Goods != 0) money.Add("🛍 " + _t.StaffGoods + " " + Money(r.Goods));
            if (r.Till != 0) money.Add(_t.StaffTill + " " + Money(r.Till));
            StackPanel line = Ux.Column(1, Ux.Split(Ux.Text(person, "Garvora.Text.Body", selectable: true),
                Ux.Text(Money(r.Total), "Pos.Text.Price")));
            if (money.Count > 0) line.Children.Add(Ux.Caption(string.Join(" · ", money)));
            box.Children.Add(line);
        }
        box.Children.Add(Ux.Caption(_t.ByStaffHint));
        return Ux.Group("pos-day-summary-staff", Surface(box), title);
    }

    /// <summary>Имена сотрудников грузятся, когда вкладка уже открыта. Не удалось — строки остались без имени.</summary>
    private async Task LoadNamesAsync()
    {
        try
        {
            // Uses the token of the load that is current at call time, so a later reload cancels
            // this fetch.
            IReadOnlyDictionary<string, string> names = await _staffNames!(_cts?.Token ?? CancellationToken.None);
            _names = names;
            Render();
        }
        catch (OperationCanceledException) { _namesAsked = false; }
        catch (Exception e) { _log?.Warn("day-summary", "список сотрудников", e); }
    }

    private Control Top(DaySummaryResult s)
    {
        StackPanel box = Ux.Column(4, Ux.Section(_t.Top));
        foreach (DaySummaryTopItem it in s.Top)
        {
            // The format "0.##" drops trailing zeros: 2 prints as "2", 1.5 as "1.5", and 1.256
            // rounds to "1.26", using the current culture's decimal separator.
            string qty = DaySummaryTexts.Fill(_t.Qty, "n", it.Qty.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture));
            box.Children.Add(Ux.Split(Ux.Text(it.Name, "Garvora.Text.Body", selectable: true),
                Ux.Text(qty + " · " + Money(it.Total), "Pos.Text.Price")));
        }
        return Ux.Group("pos-day-summary-top", Surface(box), _t.Top);
    }
}
