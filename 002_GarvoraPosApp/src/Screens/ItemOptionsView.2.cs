/*
 * Lets a user choose variants, add-ons, modifier options and a quantity for one menu item, then
 * passes copies of those choices to the add callback. The constructor picks a starting selection,
 * builds the fixed parts of the body and the quantity row, and wraps them in a sheet frame with a
 * footer. Render then rebuilds every option control from scratch. Variant and add-on changes
 * refresh only the footer, while a modifier click reruns Render so that caps and hints update. The
 * footer's add button, and the Enter key, act only when modifier validation finds no problems.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Orders.Hall;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.App.Screens;

/// <summary>Option chooser + quantity for one item.</summary>
public sealed class ItemOptionsView : UserControl, IPosSheet
{

    private readonly CdnMenuItem _item;
    private readonly string _currency;
    private readonly string _locale;
    /// <summary>
    /// The callback receives variant choices keyed by group id, add-on ids, compacted modifier
    /// selections and the quantity.
    /// </summary>
    private readonly Action<IReadOnlyDictionary<string, string>, IReadOnlyList<string>, IReadOnlyDictionary<string, IReadOnlyList<string>>, int> _onAdd;
    private readonly Action _onClosed;
    /// <summary>
    /// Holds one chosen variant id per variant group id. A group with no variants gets no entry, so
    /// it adds nothing to the price.
    /// </summary>
    private readonly Dictionary<string, string> _variants = new(StringComparer.Ordinal);
    private readonly List<string> _addons = [];
    private readonly Dictionary<string, IReadOnlyList<string>> _modifiers = new(StringComparer.Ordinal);
    /// <summary>
    /// Render clears this panel and refills it. RenderFooter swaps out the footer's content on each
    /// refresh.
    /// </summary>
    private readonly StackPanel _groups = new();
    private readonly ContentControl _footer = new() { IsTabStop = false, Focusable = false };
    private readonly TextBlock _qty = Ux.Text("1", "Garvora.Text.Title");
    /// <summary>
    /// StepQty keeps this value at 1 or more.
    /// </summary>
    private int _quantity = 1;

    public ItemOptionsView(OrderTakingView owner, CdnMenuItem item, string currency, string locale,
        Action? onShowInfo,
        Action<IReadOnlyDictionary<string, string>, IReadOnlyList<string>, IReadOnlyDictionary<string, IReadOnlyList<string>>, int> onAdd,
        Action onClosed)
    {
        _item = item; _currency = currency; _locale = locale; _onAdd = onAdd; _onClosed = onClosed;

        // Each group starts on the variant marked as default, or on its first variant if none is
        // marked.
        foreach (var g in item.VariantGroups)
            if (g.Variants.FirstOrDefault(v => v.IsDefault) is { } dv) _variants[g.Id] = dv.Id;
            else if (g.Variants.FirstOrDefault() is { } v0) _variants[g.Id] = v0.Id;
        foreach (var (id, sel) in ModifierGroups.Defaults(item.Modifiers))
            _modifiers[id] = sel;

        var body = new StackPanel();
        if (onShowInfo is not null)
        {
            var info = Ux.Button(
                "ⓘ " + PosAppStrings.PosTakingDishInfo,
                Ux.Id("pos-item-info"), onShowInfo);
            info.HorizontalAlignment = HorizontalAlignment.Left;
            info.Margin = new Thickness(0, 0, 0, 8);
            body.Children.Add(info);
        }
        if (!string.IsNullOrWhiteSpace(item.Description))
        {
            var description = Ux.Muted(item.Description);
            description.Margin = new Thickness(0, 0, 0, 8);
            body.Children.Add(description);
        }
        body.Children.Add(_groups);

        _qty.MinWidth = 32; _qty.TextAlignment = TextAlignment.Center;
        _qty.VerticalAlignment = VerticalAlignment.Center;
        var minus = Ux.Button("−", null, () => { StepQty(-1); });
        AutomationProperties.SetName(minus, PosAppStrings.PosQuantity + " −");
        minus.MinWidth = 48;
        var plus = Ux.Button("+", null, () => { StepQty(1); });
        AutomationProperties.SetName(plus, PosAppStrings.PosQuantity + " +");
        plus.MinWidth = 48;
        var qtyLabel = Ux.Section(PosAppStrings.PosQuantity);
        qtyLabel.VerticalAlignment = VerticalAlignment.Center;
        var qtyRow = Ux.Split(qtyLabel, Ux.Row(minus, _qty, plus));
        qtyRow.Margin = new Thickness(0, 12, 0, 0);
        body.Children.Add(qtyRow);

        // Content is set before Render runs, so the option groups and the footer button are filled
        // in before the sheet is first shown.
        Content = PosSheet.Frame(item.Name, body, () => { owner.CloseSheet(this); }, footer: _footer);
        Render();
    }

    public CdnMenuItem Item => _item;

    /// <summary>
    /// Enter always counts as handled, even when the selection is invalid and nothing is added.
    /// </summary>
    public bool OnEnter() { if (Valid) Add(); return true; }

    public void OnClosed() => _onClosed();

    private bool Valid => ModifierGroups.Validate(_item.Modifiers, _modifiers).Count == 0;

    /// <summary>
    /// Adds up the base price, each chosen variant's price, each add-on's price and the modifier
    /// total. Unknown ids count as 0. For example, a base of 5 with a +1 variant and a +0.5 add-on
    /// gives 6.5, and the footer shows 13 at quantity 2.
    /// </summary>
    private double UnitPrice => _item.Price
        + _variants.Sum(VariantPrice)
        + _addons.Sum(id => _item.Addons.FirstOrDefault(a => a.Id == id)?.Price ?? 0)
        + ModifierGroups.Price(_item.Modifiers, _modifiers);

    /// <summary>
    /// At quantity 1, a step of -1 gives Math.Max(1, 0), which stays 1.
    /// </summary>
    private void StepQty(int d) { _quantity = Math.Max(1, _quantity + d); Render(); }

    /// <summary>
    /// Passes copies, so later clicks on this sheet cannot change what the callback already
    /// received.
    /// </summary>
    private void Add() => _onAdd(new Dictionary<string, string>(_variants), _addons.ToArray(), ModifierGroups.Compact(_modifiers), _quantity);

    /// <summary>
    /// A zero price adds no suffix to the label.
    /// </summary>
    private string Extra(double price) => price == 0 ? "" : "  +" + Ux.Price(price, _currency);

    private void Render()
    {
        _groups.Children.Clear();
        foreach (var group in _item.VariantGroups)
        {
            _groups.Children.Add(Header(group.Name));
            foreach (var variant in group.Variants)
            {
                var rb = new RadioButton
                {
                    Content = variant.Name + Extra(variant.Price),
                    GroupName = "v-" + group.Id,
                    IsChecked = _variants.GetValueOrDefault(group.Id) == variant.Id,
                    MinHeight = 40, VerticalContentAlignment = VerticalAlignment.Center,
                };
                // The event fires on both check and uncheck. Only the newly checked button records
                // its variant.
                rb.IsCheckedChanged += (_, _) => { if (rb.IsChecked == true) { _variants[group.Id] = variant.Id; RenderFooter(); } };
                _groups.Children.Add(rb);
            }
        }
        if (_item.Addons.Count > 0)
        {
            _groups.Children.Add(Header(PosAppStrings.PosAddonsLabel));
            foreach (var addon in _item.Addons)
            {
                var cb = new CheckBox
                {
                    Content = addon.Name + Extra(addon.Price),
                    IsChecked = _addons.Contains(addon.Id),
                    MinHeight = 40, VerticalContentAlignment = VerticalAlignment.Center,
                };
                cb.IsCheckedChanged += (_, _) =>
                {
                    // The Contains check keeps an add-on id from being stored twice.
                    if (cb.IsChecked == true) { if (!_addons.Contains(addon.Id)) _addons.Add(addon.Id); }
                    else _addons.Remove(addon.Id);
                    RenderFooter();
                };
                _groups.Children.Add(cb);
            }
        }
        foreach (var group in _item.Modifiers.Where(m => m.Options.Count > 0))
        {
            var bounds = ModifierGroups.BoundsOf(group);
            var selected = _modifiers.GetValueOrDefault(group.Id) ?? [];
            // Only multi-choice groups with a Max above 1 can be capped. This happens once the
            // number selected reaches Max.
            var capped = bounds.Max is { } mx && selected.Count >= mx && mx > 1;
            _groups.Children.Add(Header(group.Name));
            var hint = ModifierGroupHints.Hint(bounds, _locale);
            // The hint turns red while fewer than Min options are selected.
            var hintText = selected.Count < bounds.Min
                ? Ux.Text(hint, "Garvora.Text.Caption", Ux.Rgb(0xDC2626u, 1), wrap: true)
                : Ux.Caption(hint);
            _groups.Children.Add(Ux.Group(
                "pos-modifier-hint-" + group.Id,
                hintText,
                hint));
            foreach (var option in group.Options)
            {
                var chosen = selected.Contains(option.Id);
                // A group allowing exactly one choice uses radio buttons. Any other group uses
                // checkboxes.
                Avalonia.Controls.Primitives.ToggleButton check = bounds.Max == 1
                    ? new RadioButton { GroupName = "m-" + group.Id }
                    : new CheckBox();
                check.Content = option.Name + Extra(option.Price);
                check.IsChecked = chosen;
                // While the group is capped, unselected options are disabled and selected ones
                // stay enabled, so the user can still deselect.
                check.IsEnabled = chosen || !capped;
                check.MinHeight = 40;
                check.VerticalContentAlignment = VerticalAlignment.Center;
                AutomationProperties.SetAutomationId(
                    check,
                    "pos-modifier-option-" + group.Id + "-" + option.Id);
                AutomationProperties.SetName(check, option.Name);
                // ModifierGroups.Toggle works out the new selection under the group's rules. The
                // full Render then rebuilds the controls so that caps, hint colours and the footer
                // match it.
                check.Click += (_, _) =>
                {
                    _modifiers[group.Id] = ModifierGroups.Toggle(
                        group,
                        _modifiers.GetValueOrDefault(group.Id) ?? [],
                        option.Id);
                    Render();
                };
                _groups.Children.Add(check);
            }
        }
        // Invariant culture keeps the quantity digits the same in every locale.
        _qty.Text = _quantity.ToString(System.Globalization.CultureInfo.InvariantCulture);
        RenderFooter();
    }

    private static TextBlock Header(string text)
    {
        var h = Ux.Section(text);
        h.Margin = new Thickness(0, 10, 0, 2);
        return h;
    }

    /// <summary>
    /// The button is rebuilt on each call. Its label shows the unit price times the quantity, and
    /// it is enabled only while Valid holds.
    /// </summary>
    private void RenderFooter()
    {
        var submit = Ux.Button(
            PosAppStrings.PosAddToTicket + " · " + Ux.Price(UnitPrice * _quantity, _currency),
            Ux.Id("item-add"), Add, ButtonKind.Primary, Valid);
        submit.HorizontalAlignment = HorizontalAlignment.Stretch;
        submit.MinHeight = 52;
        _footer.Content = submit;
    }

    /// <summary>
    /// Returns 0 when the group id or the variant id is not found on the item.
    /// </summary>
    private double VariantPrice(KeyValuePair<string, string> kv) =>
        _item.VariantGroups.FirstOrDefault(g => g.Id == kv.Key)?.Variants.FirstOrDefault(v => v.Id == kv.Value)?.Price ?? 0;
}
