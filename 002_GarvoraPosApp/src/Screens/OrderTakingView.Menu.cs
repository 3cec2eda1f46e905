using System.Globalization;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Taking;
using Garvora.UI.Controls;
using Ux = Garvora.Pos.App.Ui.Ux;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView
{
    /// <summary>
    /// Builds the menu area for the current area and view: a quick-menu tab when one replaces the menu, else the
    /// loading, failed or empty state, else the virtual grid (nav tiles, headers, item tiles or rows). The build is
    /// skipped while nothing it depends on changed; then only the tiles' quantity badges are refreshed (list rows
    /// carry their steppers, so the list is rebuilt when a quantity changes).
    /// </summary>
    private void RenderMenu()
    {
        // RenderTop normally sets _area; the fallback covers a call before the first top render.
        var a = _area ?? Arranged(TakingScreen.Compute(CategoryOrdered(_ui), NavMode, _activeCatId, _subtree, _query, SearchIndex()));
        var qty = TakingScreen.QtyByItem(_ui.Lines);
        _tileK = PosTakingLayouts.TokenScale(Session.Prefs.TakingGeometry(WithDesignGeometry(_ui.View).Geometry).UiScale);
        _tileDark = TileIsDark();
        _tileW = PosCatalogLook.TileWidthFor(MenuGridWidth, Look, _tileK);
        QuickSync();
        var offSchedule = string.Join(",", _ui.Categories.SelectMany(c => c.Items).Where(i => i.OffPeriod).Select(i => i.Id));
        var key = new MenuKey(_ui.Categories, _ui.CategoryNodes, _ui.Loading, _ui.MenuLoadFailed,
            _ui.Location?.Id ?? "", Layout, NavMode, a.ActiveId, a.SubtreeOn, _query, offSchedule, ArrangeKey(),
            Look, _tileW, Layout == PosLayout.List ? ListColumnsFor(MenuGridWidth) : 1);
        if (key == _menuKey && _shownQty is { } shown)
        {
            if (SameQty(shown, qty)) return;
            if (Layout == PosLayout.Tiles && QuickReplacing is null)
            {
                // Only the badges change: every item whose quantity moved gets its new count.
                _shownQty = qty;
                foreach (var id in shown.Keys.Union(qty.Keys))
                    if (shown.GetValueOrDefault(id) != qty.GetValueOrDefault(id) && _qtySinks.TryGetValue(id, out var sink))
                        sink(qty.GetValueOrDefault(id));
                return;
            }
        }
        _menuKey = key;
        _menuView = key;
        _shownQty = qty;
        _qtySinks.Clear();
        _rowSinks.Clear();
        _pickTargets.Clear();
        _listCols = key.ListCols;
        PrefetchPhotos();
        _menu.Content = QuickTabArea(qty) ?? MenuArea(a);
    }

    private static bool SameQty(IReadOnlyDictionary<string, double> a, IReadOnlyDictionary<string, double> b) =>
        a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var v) && v == kv.Value);

    /// <summary>Loading and a failed load without a cached menu come before the empty state and the grid.</summary>
    private Control MenuArea(TakingMenuArea area)
    {
        if (!_ui.Active || _ui.Loading) return new LoadingBox();
        if (_ui.MenuLoadFailed && _ui.Categories.Count == 0 && O.RetryMenu)
        {
            var failed = DangerText(PosAppStrings.PosTakingMenuLoadFailed, "Garvora.Text.Body");
            failed.TextAlignment = Avalonia.Media.TextAlignment.Center;
            var retry = Ux.Button(PosAppStrings.PosTakingRetry, Ux.Id("pos-menu-retry"), Ctl.RetryMenu, ButtonKind.Primary);
            retry.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            var panel = Ux.Column(12, failed, retry);
            panel.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            panel.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            return panel;
        }
        var navs = NavFactories(area);
        if (navs.Count == 0 && area.Shown.All(c => c.Items.Count == 0))
            return new EmptyState { Title = PosAppStrings.PosMenuEmpty };
        return VirtualMenuArea(area, navs, Layout == PosLayout.Tiles);
    }

    /// <summary>The split-bill row's pre-check: the guest's own lines of the saved order (PosGuestPay prints it).</summary>
    private Task PrintBillAsync(int guestNo) =>
        _ui.TargetOrder is { } order ? _shell.Models.GuestPay.PrintPrecheckAsync(order, guestNo) : Task.CompletedTask;

    /// <summary>Photos of a new menu are fetched ahead once, so scrolling shows them without waiting.</summary>
    private void PrefetchPhotos()
    {
        if (!Look.ShowImages || ReferenceEquals(_prefetched, _ui.Categories)) return;
        _prefetched = _ui.Categories;
        TakingPictures.Prefetch(_ui.Categories.SelectMany(c => c.Items).Select(PhotoUrl).OfType<string>().Distinct());
    }

    /// <summary>
    /// The line-discount sheet of <see cref="OpenLineDiscountAsync"/>: percent or amount off one line's gross, the
    /// preview of what it takes, the role-limit warning and the reason chips.
    /// </summary>
    private sealed class LineDiscountSheet
    {
        public string lineId = "";
        public PosSaleTexts st = null!;
        public string cur = "";
        public string sym = "";
        public double gross;
        public RolePermissions? perm;
        public string type = PosCheckDiscount.Percent;
        public JsonObject? existing;
        public GarvoraDialog? dlg;
        public ContentControl typeRow = null!;
        public ContentControl presetRow = null!;
        public TextBox value = null!;
        public TextBlock preview = null!;
        public ContentControl overLimit = null!;
        public ContentControl reasonRow = null!;
        public TextBox reasonInput = null!;

        internal bool Matches(TicketLine line) => line.LineId == lineId;

        /// <summary>The line's current discount value when it is of this kind; otherwise the field starts empty.</summary>
        internal string ValueText(string kind) =>
            existing?["type"]?.GetValue<string>() == kind && existing["value"] is JsonValue v && v.TryGetValue(out double n)
                ? PosCheckDiscount.ValueText(n, kind) : "";

        /// <summary>Null while the value does not parse.</summary>
        internal PosCheckDiscountRule? Picked() =>
            PosCheckDiscount.Draft(type, value.Text, reasonInput.Text, st.ReasonLabels);

        internal void Refresh()
        {
            var typeChips = new WrapPanel();
            typeChips.Children.Add(Ux.Chip(st.DiscountPercent + " %", type == PosCheckDiscount.Percent,
                Ux.Id("pos-line-discount-type-pct"), () => Pick(PosCheckDiscount.Percent)));
            typeChips.Children.Add(Ux.Chip(st.DiscountAmount + " " + sym, type == PosCheckDiscount.Amount,
                Ux.Id("pos-line-discount-type-amount"), () => Pick(PosCheckDiscount.Amount)));
            typeRow.Content = typeChips;

            if (type == PosCheckDiscount.Percent)
            {
                var chips = new WrapPanel();
                foreach (var p in PosCheckDiscount.Presets)
                {
                    var label = p.ToString(CultureInfo.InvariantCulture);
                    var chip = Ux.Chip(label + "%", (value.Text ?? "").Trim() == label, Ux.Id("pos-line-discount-preset-" + p),
                        () => value.Text = label);
                    chip.Margin = new Thickness(0, 0, 6, 6);
                    chips.Children.Add(chip);
                }
                presetRow.Content = chips;
            }
            else presetRow.Content = null;

            var d = Picked();
            preview.Text = d == null ? "" : "−" + Ux.Price(PosCheckDiscount.AmountOf(d, gross, cur), cur)
                + " · " + st.DiscountLeaves.Replace("{n}", Ux.Price(gross - PosCheckDiscount.AmountOf(d, gross, cur), cur));
            overLimit.Content = d != null && PosLineMore.NeedsApproval(perm, d, gross)
                ? Ux.Banner(st.DiscountOverLimit.Replace("{max}", PosMenuPeriodLabel(perm?.MaxDiscountPercent ?? 0), StringComparison.Ordinal),
                    BannerTone.Warning, Ux.Id("pos-line-discount-over-limit"))
                : null;

            var reasonChips = new WrapPanel();
            foreach (var (code, _) in PosCheckDiscount.ReasonCodes)
            {
                var label = st.ReasonLabel(code);
                var chip = Ux.Chip(label, (reasonInput.Text ?? "").Trim() == label, Ux.Id("pos-line-discount-reason-" + code),
                    () => reasonInput.Text = label);
                chip.Margin = new Thickness(0, 0, 6, 6);
                reasonChips.Children.Add(chip);
            }
            reasonRow.Content = reasonChips;
            if (dlg != null) dlg.IsPrimaryEnabled = d != null;
        }

        private void Pick(string kind)
        {
            // Switching the kind offers the line's own value of that kind, if it has one.
            if (kind == type) return;
            type = kind;
            value.Text = ValueText(kind);
            Refresh();
        }

        internal void OnValueChanged(object? sender, TextChangedEventArgs e) => Refresh();

        internal void OnReasonChanged(object? sender, TextChangedEventArgs e) => Refresh();
    }
}
