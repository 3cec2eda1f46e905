using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Core.Orders;
using Garvora.Orders.Hall;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using System.Globalization;

namespace Garvora.Pos.App.Screens;

// Choose-your-type before a multi-choice dish joins the ticket: each variant group is a
// single choice, each add-on an opt-in line sharing the base quantity stepper, and each
// modifier group is its own list — one choice, or several checkboxes, with its chargeable
// prefixes (extra/no — the shared prefix table) below the picked ones. GroupName
// distinguishes equal variant ids across groups.
public sealed class ItemOptionsView : UserControl, IPosSheet
{
    private readonly CdnMenuItem _item;
    private readonly string _currency;
    private readonly string _locale;
    /// <summary>
    /// Arguments in order: variant id per group id, picked add-on ids, picked option ids per
    /// modifier group id, prefix code per option key, quantity.
    /// </summary>
    private readonly Action<IReadOnlyDictionary<string, string>, IReadOnlyList<string>,
        IReadOnlyDictionary<string, IReadOnlyList<string>>,
        IReadOnlyDictionary<string, string>, int> _onAdd;
    private readonly Action _onClosed;
    private readonly Dictionary<string, string> _variants = new(StringComparer.Ordinal);
    private readonly List<string> _addons = [];
    private readonly Dictionary<string, IReadOnlyList<string>> _modifiers = new(StringComparer.Ordinal);
    /// <summary>
    /// Prefix code per ModifierGroups.Key(group, option); reassigned rather than edited, because
    /// TogglePrefix hands back the whole map.
    /// </summary>
    private IReadOnlyDictionary<string, string> _prefixes =
        new Dictionary<string, string>(StringComparer.Ordinal);
    private readonly StackPanel _groups = new();
    private readonly ContentControl _footer = new() { IsTabStop = false, Focusable = false };
    private readonly TextBlock _qty = Ux.Text("1", "Garvora.Text.Title");
    private int _quantity = 1;
    /// <summary>
    /// One instant for the whole sheet: defaults, stopped badges and the stop warning all judge
    /// availability against it, so an option cannot change state while the sheet stays open.
    /// </summary>
    private readonly DateTimeOffset _now = DateTimeOffset.UtcNow;
    private readonly Dictionary<string, ModifierGroupUi> _modUi = new(StringComparer.Ordinal);

    public ItemOptionsView(OrderTakingView owner, CdnMenuItem item, string currency, string locale,
        Action? onShowInfo,
        Action<IReadOnlyDictionary<string, string>, IReadOnlyList<string>,
            IReadOnlyDictionary<string, IReadOnlyList<string>>,
            IReadOnlyDictionary<string, string>, int> onAdd, Action onClosed,
        PosItemOptionsPreset? preset = null)
    {
        _item = item;
        _currency = currency;
        _locale = locale;
        _onAdd = onAdd;
        _onClosed = onClosed;
        // The defaults leave options whose availability has run out unpicked; a preset's
        // choices and quantity then take their place.
        foreach (var (g, v) in OptionAvailability.DefaultVariants(item, _now)) _variants[g] = v;
        foreach (var (g, ids) in OptionAvailability.DefaultModifiers(item.Modifiers, _now))
            _modifiers[g] = ids;
        if (preset is not null)
        {
            foreach (var (g, v) in preset.Variants) _variants[g] = v;
            _addons.AddRange(preset.Addons);
            // A preset's variants overlay the defaults group by group, but its modifiers replace
            // them entirely: a default modifier group the preset omits ends up unpicked.
            _modifiers.Clear();
            foreach (var (g, ids) in preset.Modifiers) _modifiers[g] = ids;
            // A preset quantity of zero or below opens the sheet at 1.
            _quantity = Math.Max(1, preset.Quantity);
        }

        var content = new StackPanel();
        if (onShowInfo is not null)
        {
            // Product information: the same recognition path as handling the
            // physical item, without leaving the sheet or clearing its choices.
            var info = Ux.Button($"ⓘ {PosAppStrings.PosTakingDishInfo}", Ux.Id("pos-item-info"),
                onShowInfo, ButtonKind.Normal, true);
            info.HorizontalAlignment = HorizontalAlignment.Left;
            info.Margin = new Thickness(0, 0, 0, 8);
            content.Children.Add(info);
        }
        if (!string.IsNullOrWhiteSpace(item.Description))
        {
            var description = Ux.Muted(item.Description!);
            description.Margin = new Thickness(0, 0, 0, 8);
            content.Children.Add(description);
        }
        content.Children.Add(_groups);
        _qty.MinWidth = 32;
        _qty.TextAlignment = TextAlignment.Center;
        _qty.VerticalAlignment = VerticalAlignment.Center;
        var minus = Ux.Button("−", null, () => StepQty(-1), ButtonKind.Normal, true);
        AutomationProperties.SetName(minus, PosAppStrings.PosQuantity + " −");
        minus.MinWidth = 48;
        var plus = Ux.Button("+", null, () => StepQty(1), ButtonKind.Normal, true);
        AutomationProperties.SetName(plus, PosAppStrings.PosQuantity + " +");
        plus.MinWidth = 48;
        var label = Ux.Section(PosAppStrings.PosQuantity);
        label.VerticalAlignment = VerticalAlignment.Center;
        var stepper = Ux.Split(label, Ux.Row(minus, _qty, plus));
        stepper.Margin = new Thickness(0, 12, 0, 0);
        content.Children.Add(stepper);

        // Closing goes through the owner, not through this view.
        Content = PosSheet.Frame(item.Name, content, () => owner.CloseSheet(this),
            actions: _footer);
        Render();
    }

    public CdnMenuItem Item => _item;

    // One Enter submits the whole choice list (the add is Enter's job exactly like
    // the CTA's post-Render focus), and is always handled: an invalid sheet stays, its
    // submit being as inert as clicking the greyed CTA.
    public bool OnEnter()
    {
        if (Valid) Add();
        return true;
    }
    public void OnClosed() => _onClosed();

    /// <summary>
    /// Only modifier groups are validated; variants and add-ons never block Add.
    /// </summary>
    private bool Valid =>
        ModifierGroups.Validate(_item.Modifiers, _modifiers, _prefixes).Count == 0;

    /// <summary>
    /// Ids that no longer match a catalog entry price at 0. Example: base 10 + variant 2 + add-on
    /// 1.5 + modifiers 0 = 13.5 per unit.
    /// </summary>
    private double UnitPrice =>
        _item.Price + _variants.Sum(kv => VariantPrice(kv))
        + _addons.Sum(id => _item.Addons.FirstOrDefault(a => a.Id == id)?.Price ?? 0)
        + ModifierGroups.Price(_item.Modifiers, _modifiers, _prefixes);

    private double VariantPrice(KeyValuePair<string, string> kv) =>
        _item.VariantGroups.FirstOrDefault(g => g.Id == kv.Key)
            ?.Variants.FirstOrDefault(v => v.Id == kv.Value)?.Price ?? 0;

    private void StepQty(int d)
    {
        // The stepper never goes below 1; minus at 1 leaves the quantity unchanged.
        _quantity = Math.Max(1, _quantity + d);
        _qty.Text = _quantity.ToString(CultureInfo.InvariantCulture);
        RenderFooter();
    }

    /// <summary>Each option gets the tap target floor its role implies.</summary>
    private static void OptionTarget(Control el) =>
        Ux.Res(el, Layoutable.MinHeightProperty, "Pos.Size.Target");

    private void Add()
    {
        // Prefixes are compacted against the compacted modifiers, so a prefix left on an unpicked
        // option is not sent. Variants and add-ons go out as copies of the sheet's own
        // collections.
        var modifiers = ModifierGroups.Compact(_modifiers);
        _onAdd(new Dictionary<string, string>(_variants), [.. _addons], modifiers,
            ModifierGroups.CompactPrefixes(_item.Modifiers, modifiers, _prefixes), _quantity);
    }

    private string Extra(double price) => price == 0 ? "" : "  +" + Ux.Price(price, _currency);

    private void Render()
    {
        _groups.Children.Clear();
        foreach (var group in _item.VariantGroups)
        {
            _groups.Children.Add(Header(group.Name));
            foreach (var variant in group.Variants)
            {
                var g = group;
                var v = variant;
                var stopped = OptionAvailability.Stopped(variant, _now);
                // The "v-" prefix keeps a variant group's radio set apart from a modifier group's
                // "m-" set with the same id.
                var rb = new RadioButton
                {
                    Content = OptionContent(variant.Name + Extra(variant.Price),
                        OptionAvailability.VariantKey(group.Id, variant.Id), stopped),
                    GroupName = "v-" + group.Id,
                    IsChecked = _variants.GetValueOrDefault(group.Id) == variant.Id,
                    VerticalContentAlignment = VerticalAlignment.Center,
                };
                OptionTarget(rb);
                AutomationProperties.SetName(rb, OptionName(variant.Name, stopped));
                rb.IsCheckedChanged += (_, _) =>
                {
                    // The radio being unchecked fires too; only the newly checked one records the
                    // group's choice, so a variant can be swapped but never cleared.
                    if (rb.IsChecked != true) return;
                    _variants[g.Id] = v.Id;
                    RenderFooter();
                };
                _groups.Children.Add(rb);
            }
        }
        if (_item.Addons.Count > 0)
        {
            _groups.Children.Add(Header(PosAppStrings.PosAddonsLabel));
            foreach (var addon in _item.Addons)
            {
                var a = addon;
                var stopped = OptionAvailability.Stopped(addon, _now);
                var cb = new CheckBox
                {
                    Content = OptionContent(addon.Name + Extra(addon.Price),
                        OptionAvailability.AddonKey(addon.Id), stopped),
                    IsChecked = _addons.Contains(addon.Id),
                    VerticalContentAlignment = VerticalAlignment.Center,
                };
                OptionTarget(cb);
                AutomationProperties.SetName(cb, OptionName(addon.Name, stopped));
                cb.IsCheckedChanged += (_, _) =>
                {
                    if (cb.IsChecked == true)
                    {
                        // Guards against a repeat id, which UnitPrice would otherwise charge
                        // twice.
                        if (!_addons.Contains(a.Id)) _addons.Add(a.Id);
                    }
                    else _addons.Remove(a.Id);
                    RenderFooter();
                };
                _groups.Children.Add(cb);
            }
        }

        // Render rebuilds every control, so entries for the old ones must go; RefreshGroup skips a
        // group with no entry.
        _modUi.Clear();
        // A modifier group without options gets no header, hint or controls.
        foreach (var group in _item.Modifiers.Where(m => m.Options.Count > 0))
        {
            var bounds = ModifierGroups.BoundsOf(group);
            _groups.Children.Add(Header(group.Name));
            // Just under the title, above the options (the same constraint-first order the
            // web gives): the count is what the cashier needs before the options it narrows.
            // The hint's WIRING rides the control, not its rendered text, so a retranslation
            // replaces the whole thing through Ux.Group and the cue cannot go stale.
            var hintHost = new ContentControl { IsTabStop = false, Focusable = false };
            _groups.Children.Add(hintHost);
            var ui = new ModifierGroupUi(hintHost, []);
            foreach (var option in group.Options)
            {
                var g = group;
                var o = option;
                // A checkbox while several may be picked, a radio set while one is a
                // ceiling (=1): the choice the control makes is the rule the engine enforces.
                ToggleButton input = bounds.Max == 1
                    ? new RadioButton { GroupName = "m-" + group.Id }
                    : new CheckBox();
                OptionTarget(input);
                input.VerticalContentAlignment = VerticalAlignment.Center;
                AutomationProperties.SetAutomationId(input, $"pos-modifier-option-{group.Id}-{option.Id}");
                AutomationProperties.SetName(input, OptionName(option.Name,
                    OptionAvailability.Stopped(option, _now)));
                // Click, not IsCheckedChanged: RefreshGroup sets IsChecked itself, so only the
                // cashier's pick reaches Toggle, which returns the group's whole new choice.
                input.Click += (_, _) =>
                {
                    // A group not yet in the map counts as having nothing picked.
                    _modifiers[g.Id] = ModifierGroups.Toggle(g,
                        _modifiers.GetValueOrDefault(g.Id) ?? [], o.Id, _prefixes);
                    RefreshGroup(g);
                    RenderFooter();
                };
                _groups.Children.Add(input);
                var prefixHost = new ContentControl { IsTabStop = false, Focusable = false };
                _groups.Children.Add(prefixHost);
                ui.Options.Add((o, input, prefixHost));
            }
            _modUi[group.Id] = ui;
            // Must follow registration in _modUi, since RefreshGroup does nothing without it; this
            // sets the initial checks, hint and prefix rows.
            RefreshGroup(group);
        }
        _qty.Text = _quantity.ToString(CultureInfo.InvariantCulture);
        RenderFooter();
    }

    /// <summary>The hint's presentation AND controls, kept per group so a pick
    /// updates them in place.</summary>
    private sealed record ModifierGroupUi(
        ContentControl Hint,
        List<(CdnModifierOption Option, ToggleButton Input, ContentControl Prefixes)> Options);

    /// <summary>Recomputes a modifier group's hint and controls. An unpicked
    /// option's prefix row leaves the tree; the hint reads as an error while too
    /// few are picked and as a caption once enough are.</summary>
    private void RefreshGroup(CdnModifierGroup g)
    {
        if (!_modUi.TryGetValue(g.Id, out var ui)) return;
        var bounds = ModifierGroups.BoundsOf(g);
        var picked = _modifiers.GetValueOrDefault(g.Id) ?? [];
        var rules = ModifierGroups.PrefixRules(g);
        // Every pick but a "no" counts toward the group's bounds.
        var picks = picked.Count(id =>
            _prefixes.GetValueOrDefault(ModifierGroups.Key(g.Id, id)) != "no");
        // Only a ceiling above 1 locks the rest; with a ceiling of 1 the radio set swaps the pick
        // instead. Example: Max 3 with 3 counted picks disables every unpicked option.
        var overMax = bounds.Max is > 1 && picks >= bounds.Max;
        var hint = ModifierGroupHints.Hint(bounds, _locale, ModifierGroups.FreeCount(g));
        ui.Hint.Content = Ux.Group($"pos-modifier-hint-{g.Id}",
            picks < bounds.Min ? ScreenTone.Error(hint, "Garvora.Text.Caption") : Ux.Caption(hint), hint);

        foreach (var (option, input, prefixes) in ui.Options)
        {
            var chosen = picked.Contains(option.Id);
            var prefix = chosen ? _prefixes.GetValueOrDefault(ModifierGroups.Key(g.Id, option.Id)) : null;
            input.Content = OptionContent(
                ModifierPrefixWords.Label(option.Name, prefix, _locale) + Extra(option.Price),
                OptionAvailability.ModifierKey(g.Id, option.Id),
                OptionAvailability.Stopped(option, _now));
            input.IsChecked = chosen;
            // Picked options stay enabled so they can still be removed when the group is full.
            input.IsEnabled = chosen || !overMax;
            // No prefix row for an unpicked option or a group without prefix rules; clearing
            // Content takes the row out of the tree.
            if (!chosen || rules.Count == 0)
            {
                prefixes.Content = null;
                continue;
            }
            // A rebuilt prefix row takes the keyboard focus with it: remember the focused
            // chip by its automation id and put the focus back on its replacement.
            string? refocus = null;
            // Only when the focus was inside this option's old row; otherwise the rebuild leaves
            // focus alone.
            if (prefixes.Content is Control { IsKeyboardFocusWithin: true }
                && TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is Control focused)
                refocus = AutomationProperties.GetAutomationId(focused);
            var row = PrefixRow(g, option, rules);
            prefixes.Content = row;
            if (!string.IsNullOrEmpty(refocus))
            {
                var again = row.Children.OfType<Button>()
                    .FirstOrDefault(b => AutomationProperties.GetAutomationId(b) == refocus);
                if (again is not null)
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => again.Focus(),
                        Avalonia.Threading.DispatcherPriority.Input);
            }
        }
    }

    private WrapPanel PrefixRow(CdnModifierGroup g, CdnModifierOption o,
        IReadOnlyList<ModifierGroups.PrefixRule> rules)
    {
        var row = Ux.Wrap();
        row.Margin = new Thickness(28, 0, 0, 6);
        AutomationProperties.SetAutomationId(row, $"pos-modifier-prefixes-{g.Id}-{o.Id}");
        AutomationProperties.SetName(row, o.Name);
        foreach (var r in rules)
        {
            var rule = r;
            var selected = _prefixes.GetValueOrDefault(ModifierGroups.Key(g.Id, o.Id)) == r.Code;
            // The multiplier is shown only where it changes the charge: not for ×1 and not on a
            // free option. Example: an option at 0.5 with multiplier 2 reads " ×2".
            var extra = r.Multiplier != 1 && o.Price != 0
                ? " ×" + r.Multiplier.ToString(CultureInfo.InvariantCulture) : "";
            var b = Ux.Button(ModifierPrefixWords.Word(r.Code, _locale) + extra,
                Ux.Id($"pos-modifier-prefix-{g.Id}-{o.Id}-{r.Code}"),
                () =>
                {
                    // RefreshGroup rebuilds this very row, which is why it restores the focused
                    // chip.
                    _prefixes = ModifierGroups.TogglePrefix(_prefixes, g.Id, o.Id, rule.Code);
                    RefreshGroup(g);
                    RenderFooter();
                }, selected ? ButtonKind.Primary : ButtonKind.Normal);
            b.Margin = new Thickness(0, 0, 6, 6);
            row.Children.Add(b);
        }
        return row;
    }

    /// <summary>The option name, with a stopped badge once its availability has
    /// run out.</summary>
    private object OptionContent(string label, string key, bool stopped)
    {
        // An available option is a plain string; only a stopped one gets a row with a badge.
        if (!stopped) return label;
        var badge = ScreenTone.Error(OptionAvailability.Badge(_locale), "Garvora.Text.Caption");
        badge.Margin = new Thickness(8, 0, 0, 0);
        badge.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(badge, "pos-option-stopped-" + key);
        var text = Ux.Text(label, "Garvora.Text.Body");
        text.VerticalAlignment = VerticalAlignment.Center;
        return Ux.Row(text, badge);
    }

    /// <summary>
    /// The badge is only visual inside the content, so the accessible name carries its text as
    /// well.
    /// </summary>
    private string OptionName(string name, bool stopped) =>
        stopped ? $"{name} · {OptionAvailability.Badge(_locale)}" : name;

    private static TextBlock Header(string text)
    {
        var h = Ux.Section(text);
        h.Margin = new Thickness(0, 10, 0, 2);
        return h;
    }

    /// <summary>
    /// The footer is rebuilt on every change; the button shows unit price times quantity and stays
    /// disabled while Valid is false.
    /// </summary>
    private void RenderFooter()
    {
        var add = Ux.Button($"{PosAppStrings.PosAddToTicket} · {Ux.Price(UnitPrice * _quantity, _currency)}",
            Ux.Id("item-add"), Add, ButtonKind.Primary, enabled: Valid);
        add.HorizontalAlignment = HorizontalAlignment.Stretch;
        add.MinHeight = 52;
        // The reason Add is STOPPED, above the button that says so: the cashier
        // must name what to remove instead of clicking around.
        var stopped = OptionAvailability.StoppedChoices(_item, _variants, _addons, _modifiers,
            _prefixes, _now);
        if (stopped.Count == 0)
        {
            _footer.Content = add;
            return;
        }
        // The warning reads as an Error caption, like a modifier group's unmet hint.
        var warning = OptionAvailability.Warning(stopped, _locale);
        var warningLabel = Ux.Group("pos-option-stop-warning",
            ScreenTone.Error(warning, "Garvora.Text.Caption"), warning);
        warningLabel.Margin = new Thickness(0, 0, 0, 8);
        var actions = new StackPanel();
        actions.Children.Add(warningLabel);
        actions.Children.Add(add);
        _footer.Content = actions;
    }
}
