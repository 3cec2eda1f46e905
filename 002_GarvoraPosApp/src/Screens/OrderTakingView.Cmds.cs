using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Garvora.Core.Models;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Taking;
using Garvora.Pos.Taking.LineStaff;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    /// The caller picker: its state while a ticket for a caller starts.
    private sealed partial class CallerPicker
    {
        /// The screen that starts tickets and looks callers up.
        public OrderTakingView view;

        /// Where the picker draws itself, and what it draws.
        public ContentControl host;

        public Func<Control> render;

        public GarvoraDialog dialog;

        /// The location the callers are looked up in.
        public string loc;

        /// A ticket start is in flight.
        public bool pending;

        /// The picker is still open.
        public bool alive;

        /// Caller identities already looked up, by phone.
        public Dictionary<string, Garvora.Pos.Service.LastCaller.CallerIdentity> identities = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// The line staff sheet: the staff of the location to pick from (filtered by the search box), a clear
    /// button when someone is on the lines, and a banner when the order is already paid. A pick writes the
    /// staff member onto the lines of the scope, flashes and closes the sheet.
    /// </summary>
    private void RenderLineStaff(ContentControl host, GarvoraDialog dialog, TextBox search, LocationInfo location,
        string providerWord, string scope, string? lineId, IReadOnlyList<EmployeeEntry>? employees, bool? paid)
    {
        var t = LsTexts;
        var targets = PosLineStaff.Targets(_ui.Lines, scope);
        var enabled = paid != true && targets.Count > 0;
        void Apply(string? sub, string? name)
        {
            var n = Ctl.SetLineStaff(targets.Select(l => l.LineId).ToList(), sub);
            if (sub is not null && name is not null && _lsNames?.ContainsKey(sub) != true)
                _lsNames = new Dictionary<string, string>(_lsNames ?? new Dictionary<string, string>(), StringComparer.Ordinal) { [sub] = name };
            Session.ShowFlash(PosLineStaffTexts.Fill(PosLineStaffTexts.Fill(t.Assigned, "name", name ?? t.Clear), "n",
                n.ToString(CultureInfo.CurrentCulture)));
            RenderTicket();
            dialog.RequestClose(true);
        }
        if (search.Parent is Panel old) old.Children.Remove(search);
        var root = Ux.Column(8);
        var line = lineId is null ? null : targets.FirstOrDefault(l => l.LineId == lineId);
        root.Children.Add(Ux.Caption(line is null ? providerWord : line.Name + " · " + providerWord));
        if (paid == true) root.Children.Add(Ux.Banner(t.BlockedPaid, BannerTone.Warning, Ux.Id("pos-line-staff-paid")));
        root.Children.Add(search);
        if (targets.Any(l => PosLineStaff.SubOf(l) is not null))
            root.Children.Add(Ux.Button(t.Clear, Ux.Id("pos-line-staff-clear"), () => Apply(null, null), ButtonKind.Normal, enabled));
        var list = Ux.Column(2);
        if (employees is null) list.Children.Add(Ux.Muted(t.Loading));
        else
        {
            var shown = PosLineStaff.Filter(PosLineStaff.Candidates(employees, location.Id, CultureInfo.CurrentCulture), search.Text);
            if (shown.Count == 0) list.Children.Add(Ux.Muted(t.None));
            var current = targets.Select(PosLineStaff.SubOf).Distinct().ToList();
            foreach (var c in shown)
            {
                var item = Ux.ListItem(c.Name, Ux.Id("pos-line-staff-pick-" + c.Sub), () => Apply(c.Sub, c.Name),
                    current.Count == 1 && current[0] == c.Sub);
                item.IsEnabled = enabled;
                list.Children.Add(item);
            }
        }
        root.Children.Add(Ux.Group(Ux.Id("pos-line-staff-list"), list, t.Title));
        host.Content = root;
    }

    /// The ready comp reasons as chips: a tap puts the reason into the box, the one matching the box is lit.
    private sealed class CompReasonChips(TextBox reason, IReadOnlyDictionary<string, string> labels)
    {
        public void UpdateReasons(ContentControl chips)
        {
            var now = (reason.Text ?? "").Trim();
            var row = new WrapPanel();
            foreach (var (code, label) in labels)
            {
                var chip = Ux.Chip(label, string.Equals(now, label, StringComparison.CurrentCultureIgnoreCase),
                    Ux.Id("pos-comp-item-reason-" + code), () => reason.Text = label);
                chip.Margin = new Avalonia.Thickness(0, 0, 6, 6);
                row.Children.Add(chip);
            }
            chips.Content = row;
        }
    }

    /// <summary>
    /// The price check list: items of the menu whose name holds the query or whose code or barcode is the query,
    /// and the SKU variant whose barcode is the query, each with its price; nothing is added to the ticket.
    /// </summary>
    private void FillPriceCheck(StackPanel results, string query, PosPcCommandTexts t)
    {
        results.Children.Clear();
        var q = query.Trim();
        if (q.Length == 0) return;
        var found = _ui.Categories.SelectMany(c => c.Items)
            .Where(i => i.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase) || i.PosCode == q || i.Barcode == q)
            .DistinctBy(i => i.Id)
            .Take(20)
            .Select(i => (i.Id, i.Name, i.Price))
            .ToList();
        if (Ctl.SkuByCode(q) is { } sku) found.Insert(0, (sku.Item.Id, sku.Item.Name + " · " + sku.Sku.Label, sku.Sku.Price));
        if (found.Count == 0)
        {
            results.Children.Add(Ux.Muted(t.PriceNone));
            return;
        }
        foreach (var item in found)
            results.Children.Add(Ux.Group(Ux.Id("pos-price-check-item-" + item.Id),
                Ux.Split(Ux.Text(item.Name, "Garvora.Text.Body"), Ux.Text(Ux.Price(item.Price, _ui.Currency), "Garvora.Text.Body")),
                item.Name));
    }
}
