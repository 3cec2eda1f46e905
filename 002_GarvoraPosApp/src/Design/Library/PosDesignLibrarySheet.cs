/*
 * Shows the component library as a search box, filter chips and grouped row cards, and lets the
 * user put a component into the layout or, through a per-row menu, into another zone. Render
 * rebuilds the chips and cards from `_lib.Items` and `PosDesignLibraryRules.Groups`. It runs at
 * construction, on the library's Changed event, after a pause in typing, and after chip or menu
 * toggles. Every rebuild replaces all buttons, so focus is noted by automation id and row index
 * before the rebuild and restored afterwards through a posted dispatcher call. OnKey, OnEnter and
 * OnBack handle keyboard navigation, and OnClosed stops the timer and unsubscribes from Changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garvora.Pos.App.Design.Commands;
using Garvora.Pos.App.Design.TextInput;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Design.Keyboard;
using Garvora.Pos.Design.Texts;

namespace Garvora.Pos.App.Design.Library;

// The component library: search, filter chips and one card per component. Putting an instance
// into another zone is a sheet-local menu under the row.
public sealed class PosDesignLibrarySheet : UserControl, IPosSheet
{
    private readonly PosDesignLibrary _lib;
    /// <summary>
    /// When set, the sheet leaves out the put-to toggle, its menu and the on-screen zone caption;
    /// the value is also passed to Items and OpenWizard.
    /// </summary>
    private readonly int? _padSlot;
    private readonly TextBox _search;
    private readonly Button _own;
    private readonly WrapPanel _filters = new() { Margin = new Avalonia.Thickness(0, 8, 0, 0) };
    private readonly StackPanel _body = new();
    // The list is rebuilt once typing in the search pauses: a rebuild per key held the UI thread
    // while the next keys came, and keys typed fast were lost.
    private readonly DispatcherTimer _settle = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// The selected filter chip; only a chip click changes it, and it keeps its value across
    /// rerenders.
    /// </summary>
    private PosDesignLibFilter _filter;
    /// <summary>
    /// Id of the one row whose put-to menu is open, or null; opening another row replaces it.
    /// </summary>
    private string? _putToOpen;
    /// <summary>
    /// Groups from the last render, in display order; focus restore, key handling and OnEnter read
    /// this list, so they act on what is on screen.
    /// </summary>
    private IReadOnlyList<PosDesignLibGroup> _groups = [];

    public PosDesignLibrarySheet(PosDesignLibrary lib, int? padSlot)
    {
        _lib = lib;
        _padSlot = padSlot;
        var locale = lib.Shell.Session.Locale;
        _search = Ux.Input("pos-dm-lib-search", PosAppStrings.DesignModeLibSearch, "");
        // The timer stops itself on its first tick, so one pause gives exactly one render.
        _settle.Tick += (_, _) => { _settle.Stop(); Render(); };
        // Each keystroke restarts the 250 ms wait, so Render runs only once 250 ms pass with no
        // change.
        _search.TextChanged += (_, _) => { _settle.Stop(); _settle.Start(); };
        PosDesignTextInput.Attach(_search, PosDesignFieldKind.Shortcode, locale);
        var top = new StackPanel();
        _search.Margin = new Avalonia.Thickness(0, 4, 0, 0);
        top.Children.Add(_search);
        top.Children.Add(_filters);
        Control content;
        // The wide layout puts the list in its own scroll viewer filling the grid's star row; the
        // narrow one stacks the list straight under the search box without one.
        if (!lib.Narrow)
        {
            var page = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
            page.Children.Add(top);
            var scroll = new ScrollViewer
            {
                Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Margin = new Avalonia.Thickness(0, 6, 0, 0),
                Focusable = false
            };
            Grid.SetRow(scroll, 1);
            page.Children.Add(scroll);
            content = page;
        }
        else
        {
            var stack = new StackPanel();
            stack.Children.Add(top);
            _body.Margin = new Avalonia.Thickness(0, 6, 0, 0);
            stack.Children.Add(_body);
            content = stack;
        }
        // The last argument leaves the button disabled when the library is at its limit.
        _own = Ux.Button(PosAppStrings.DesignModeLibOwnNew, "pos-dm-lib-own", () => lib.OpenWizard(padSlot),
            ButtonKind.Tonal, !lib.AtLimit);
        _own.MinHeight = Math.Max(_own.MinHeight, lib.MinTarget);
        Control actions = PosSheet.Actions(_own);
        // At the limit, the reason appears as a caption beside the button and also as tooltip and
        // help text that show while it is disabled.
        if (lib.AtLimit)
        {
            var limit = Ux.Caption(PosAppStrings.DesignModeCbLimit);
            limit.TextWrapping = TextWrapping.Wrap;
            ToolTip.SetTip(_own, limit.Text);
            ToolTip.SetShowOnDisabled(_own, true);
            AutomationProperties.SetHelpText(_own, limit.Text);
            limit.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetAutomationId(limit, "pos-dm-lib-own-limit");
            actions = Ux.Split(limit, actions);
        }

        Content = PosSheet.Frame(PosAppStrings.DesignModeLibTitle + " · " + lib.WindowName, content,
            () => lib.Shell.Close(this), "pos-dm-lib",
            actions, "pos-dm-lib-close", null, !lib.Narrow, true);
        // Bottom padding follows whatever inset TrackInset reports for this control.
        PosDesignTextInput.TrackInset(this, inset => Padding = new Avalonia.Thickness(0, 0, 0, inset));
        // Tunnel routing lets OnKey see keys before the focused TextBox or Button handles them,
        // such as Down inside the search box.
        AddHandler(InputElement.KeyDownEvent, OnKey, RoutingStrategies.Tunnel);
        lib.Changed += Render;
        Render();
        // Background priority lets attach and layout finish before focus moves to the search box.
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(
            () => _search.Focus(), DispatcherPriority.Background);
    }

    public void OnClosed()
    {
        _settle.Stop();
        _lib.Changed -= Render;
    }

    private void Render()
    {
        // Keep the keyboard on its row: every rerender rebuilds the buttons.
        Control? keep = Focused as Control;
        // id is null when focus is outside the list and chips, such as in the search box; in that
        // case no focus is restored. It is an empty string when the focused control has no
        // automation id.
        var id = keep != null && (_body.IsVisualAncestorOf(keep) || _filters.IsVisualAncestorOf(keep))
            ? AutomationProperties.GetAutomationId(keep) ?? ""
            : null;
        // Index of the focused row card in the flattened old `_groups`, or -1 when none. It must
        // be read before `_groups` is replaced below.
        var row = id == null || FocusedItem() is not { } row0 ? -1
            : _groups.SelectMany(g => g.Items).ToList().FindIndex(i => i.Id == row0);
        var items = _lib.Items(_padSlot);
        var (hidden, fresh, own) = PosDesignLibraryRules.Counts(items);
        _filters.Children.Clear();
        foreach (var (f, text, name) in (ReadOnlySpan<(PosDesignLibFilter, string, string)>)
                 [(PosDesignLibFilter.All, PosAppStrings.DesignModeLibAll, "all"),
                  (PosDesignLibFilter.Hidden, PosAppStrings.DesignModeLibHidden + " " + hidden.ToString(CultureInfo.InvariantCulture), "hidden"),
                  (PosDesignLibFilter.New, PosAppStrings.DesignModeLibNew + " " + fresh.ToString(CultureInfo.InvariantCulture), "new"),
                  (PosDesignLibFilter.Own, PosAppStrings.DesignModeLibOwn + " " + own.ToString(CultureInfo.InvariantCulture), "own")])
        {
            // The New chip is hidden when nothing is new, unless it is the selected filter, so the
            // user can still see it and leave it.
            if (f == PosDesignLibFilter.New && fresh == 0 && _filter != f) continue;
            var q = f;
            var chip = Ux.Chip(text, _filter == f, "pos-dm-lib-filter-" + name,
                () => { _filter = q; Render(); });
            chip.Margin = new Avalonia.Thickness(0, 0, 6, 6);
            chip.MinHeight = Math.Max(chip.MinHeight, _lib.MinTarget);
            // Setting MinWidth to MinHeight keeps a chip with short text at least a square tap
            // target.
            chip.MinWidth = chip.MinHeight;
            AutomationProperties.SetItemStatus(chip, _filter == f ? "selected" : "");
            _filters.Children.Add(chip);
        }
        var bySections = _lib.Order == PosDesignLibOrder.Sections;
        // Flips `_lib.Order` between Sections and Alphabetical, then rerenders with the other
        // grouping.
        var sort = Ux.Chip(PosAppStrings.DesignModeLibBySections, bySections, "pos-dm-lib-sections",
            () => { _lib.Order = _lib.Order == PosDesignLibOrder.Sections ? PosDesignLibOrder.Alphabetical : PosDesignLibOrder.Sections; Render(); });
        sort.MinHeight = Math.Max(sort.MinHeight, _lib.MinTarget);
        sort.Margin = new Avalonia.Thickness(10, 0, 0, 6);
        AutomationProperties.SetItemStatus(sort, bySections ? "on" : "off");
        _filters.Children.Add(sort);

        // Grouping depends on the items, the selected filter, the raw search text, the business
        // type and the order.
        _groups = PosDesignLibraryRules.Groups(items, _filter, _search.Text, _lib.BusinessType, _lib.Order);
        _body.Children.Clear();
        if (_groups.Count == 0)
        {
            var empty = Ux.Muted(PosAppStrings.DesignModeLibEmpty);
            AutomationProperties.SetAutomationId(empty, "pos-dm-lib-empty");
            empty.Margin = new Avalonia.Thickness(0, 12, 0, 12);
            empty.TextWrapping = TextWrapping.Wrap;
            _body.Children.Add(empty);
            // Focus is restored on the empty path as well; with no rows, RestoreFocus falls back
            // to the search box.
            RestoreFocus(id, row);
            return;
        }
        foreach (var group in _groups)
        {
            var col = new StackPanel();
            // "own" and "frequent" get fixed captions; any other group id is looked up as a zone
            // name, falling back to the id itself.
            var header = group.Id == "own" ? PosAppStrings.DesignModeLibOwn
                : group.Id == "frequent" ? PosAppStrings.DesignModeLibAll
                : _lib.Names.ZoneName(group.Id) ?? group.Id;
            // The "frequent" group gets no visible heading, but its header text still becomes the
            // group's accessible name.
            if (group.Id != "frequent")
            {
                var head = Ux.Section(header);
                head.Margin = new Avalonia.Thickness(0, 10, 0, 4);
                col.Children.Add(head);
            }
            foreach (var item in group.Items) col.Children.Add(Row(item));
            _body.Children.Add(Ux.Group(group.AutomationId, col, header));
        }
        RestoreFocus(id, row);
    }

    // After a rerender: the control if it survived, else the put button of the row at its old index.
    private void RestoreFocus(string? id, int row)
    {
        // A null id means focus was not in the list or chips before the rebuild, so there is
        // nothing to restore.
        if (id == null) return;
        // Input priority runs this after the rebuilt controls are in place.
        Dispatcher.UIThread.Post(() =>
        {
            // If focus already sits in the new list, the chips or the search box, it is left where
            // it is.
            if (Focused is Visual f
                && (_body.IsVisualAncestorOf(f) || _filters.IsVisualAncestorOf(f) || f == _search)) return;
            // A sheet no longer in a top level, for example one closed meanwhile, is skipped.
            if (TopLevel.GetTopLevel(this) == null) return;
            var items = _groups.SelectMany(g => g.Items).ToList();
            // An empty id skips the lookup by id and goes straight to the row fallback.
            Control? control = id.Length == 0 ? null : Find(id);
            // Example: focus was on the row at index 5 and only 3 rows remain, so Math.Min(5, 2)
            // picks the put button of the third row. Find matches only enabled buttons, so a
            // disabled put button falls through to the search box.
            if (control == null && row >= 0 && items.Count > 0)
                control = Find("pos-dm-lib-put-" + items[Math.Min(row, items.Count - 1)].Tail);
            (control ?? _search).Focus(NavigationMethod.Tab);
        }, DispatcherPriority.Input);
        Control? Find(string x) =>
            Buttons().FirstOrDefault(b => b.IsEffectivelyEnabled && AutomationProperties.GetAutomationId(b) == x)
            ?? _filters.Children.OfType<Control>().FirstOrDefault(b => AutomationProperties.GetAutomationId(b) == x);
    }

    private Control Row(PosDesignLibItem item)
    {
        var names = _lib.Names;
        var col = new StackPanel();
        // The library chooses whether the action buttons sit under the name, right-aligned, or
        // dock on the row's right edge.
        var under = _lib.RowButtonsUnder;
        var actions = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        var end = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var nameLine = new WrapPanel();
        nameLine.Children.Add(Ux.Text(item.Name, "Garvora.Text.Body", null, true, true));
        if (item.New)
        {
            var isNew = Ux.Pill("• " + PosAppStrings.DesignModeLibNew, BannerTone.Info, "pos-dm-lib-new-" + item.Tail);
            ToolTip.SetTip(isNew, PosAppStrings.DesignModeFlagNew);
            AutomationProperties.SetName(isNew, PosAppStrings.DesignModeFlagNew);
            isNew.Margin = new Avalonia.Thickness(8, 0, 0, 0);
            isNew.VerticalAlignment = VerticalAlignment.Center;
            nameLine.Children.Add(isNew);
        }
        end.Children.Add(nameLine);
        string? state = null;
        if (item.Problem is { } problem)
        {
            // The warning text comes from RefMissing for this problem, then the generic "ref"
            // refusal text, then the raw problem value.
            state = names.RefMissing(problem) ?? names.Refuse("ref", null, null) ?? problem;
            var missing = Ux.Pill("⚠ " + state, BannerTone.Warning, "pos-dm-flag-ref-missing-" + item.Tail);
            missing.HorizontalAlignment = HorizontalAlignment.Left;
            missing.Margin = new Avalonia.Thickness(0, 2, 0, 0);
            end.Children.Add(missing);
        }
        else if (item.OnScreenZone is { } zone && _padSlot == null)
        {
            state = "✓ " + (names.ZoneName(zone) ?? zone);
            var applied = Ux.Caption(state);
            end.Children.Add(applied);
        }

        var itemName = item.Name;
        // A row with a problem offers edit and remove instead of put.
        if (item.Problem != null)
        {
            // Edit gets a step refusing with "ref" when EditableButton has nothing for this id;
            // otherwise it gets a step with an empty op object and no refusal.
            actions.Children.Add(Act(PosAppStrings.DesignModeActEditButton, "pos-dm-lib-edit-" + item.Tail,
                _lib.EditableButton(item.Id) == null
                    ? new PosDesignStep(null, "ref")
                    : new PosDesignStep(new JsonObject(), null), () => _lib.EditButton(item.Id, true), itemName));
            actions.Children.Add(Act(PosAppStrings.DesignModeActRemoveButton, "pos-dm-lib-remove-" + item.Tail,
                new PosDesignStep(new JsonObject(), null), () => _lib.AskRemove(item.Id, item.Name), itemName));
        }
        else
        {
            // The final argument styles the put button as primary only when its step is enabled.
            actions.Children.Add(Act(PosAppStrings.DesignModeLibPut, "pos-dm-lib-put-" + item.Tail,
                item.Put, () => _lib.Put(item, item.Put.Op), itemName, item.Put.Enabled));
            // The put-to toggle needs no pad slot and at least one target. When the item cannot be
            // moved, it carries the first non-null refusal among the targets.
            if (!_padSlot.HasValue && item.PutTo.Count > 0)
            {
                var movable = item.CanPutTo;
                var putTo = Act(PosAppStrings.DesignModeLibPutTo, "pos-dm-lib-put-to-" + item.Tail,
                    movable ? new PosDesignStep(new JsonObject(), null) : new PosDesignStep(null, item.PutTo.Select(m => m.Step.Refuse).FirstOrDefault(r => r != null)),
                    () => TogglePutTo(item.Id), itemName);
                AutomationProperties.SetItemStatus(putTo, _putToOpen == item.Id ? "expanded" : "collapsed");
                actions.Children.Add(putTo);
            }
        }

        Control line;
        if (under)
        {
            actions.HorizontalAlignment = HorizontalAlignment.Right;
            actions.Margin = new Avalonia.Thickness(0, 4, 0, 0);
            line = Ux.Column(0, end, actions);
        }
        else
        {
            DockPanel.SetDock(actions, Dock.Right);
            line = new DockPanel { Children = { actions, end } };
        }
        col.Children.Add(line);
        // The menu is built inline under the row, so each rerender rebuilds it from the current
        // item.
        if (_putToOpen == item.Id && _padSlot == null)
            col.Children.Add(PutToMenu(item));

        var shell = new Border
        {
            Child = col, Padding = new Avalonia.Thickness(10, 6, 6, 6),
            Margin = new Avalonia.Thickness(0, 0, 0, 6), CornerRadius = new Avalonia.CornerRadius(10),
            BorderThickness = new Avalonia.Thickness(1)
        };
        Ux.Res(shell, Border.BorderBrushProperty, "Pos.Border");
        // The accessible name joins the item name, its state line and the new flag with " · ", for
        // example "Name · ✓ Zone · " followed by the new-flag text.
        var automation = state == null ? itemName : itemName + " · " + state;
        if (item.New) automation += " · " + PosAppStrings.DesignModeFlagNew;
        var card = Ux.Group("pos-dm-lib-item-" + item.Tail, shell, automation);
        // FocusedItem finds the row card by this Tag together with the "pos-dm-lib-item-" id
        // prefix.
        card.Tag = item.Id;
        return card;
    }

    // The layout's other zones, each its own full-width tap target showing where it would land.
    private Control PutToMenu(PosDesignLibItem item)
    {
        var names = _lib.Names;
        var col = new StackPanel { Margin = new Avalonia.Thickness(8, 6, 0, 0) };
        foreach (var move in item.PutTo)
        {
            var zone = names.ZoneName(move.Zone) ?? move.Zone;
            var step = move.Step;
            // Each target runs Put with its own move's op. The automation id uses the kebab form
            // of the zone, and TogglePutTo looks for that prefix.
            var target = Act("→ " + zone, "pos-dm-move-to-" + PosDesignEditRules.Kebab(move.Zone), step, () => _lib.Put(item, step.Op), item.Name);
            target.HorizontalContentAlignment = HorizontalAlignment.Left;
            target.Margin = new Avalonia.Thickness(0);
            col.Children.Add(Ux.Wide(target, 4));
            // A disabled target shows its reason beneath it, but only when the refusal maps to
            // text.
            if (!step.Enabled && step.Refuse is { } refuse && names.Refuse(refuse, null, null) is { } reason)
            {
                var why = Ux.Caption(reason);
                why.Margin = new Avalonia.Thickness(8, -2, 0, 6);
                col.Children.Add(why);
            }
        }
        return Ux.Group("pos-dm-move-menu", col, PosAppStrings.DesignModeLibPutTo + " " + item.Name);
    }

    private void TogglePutTo(string id)
    {
        // Toggling the open row closes it; toggling another row opens that one and closes the
        // previous one.
        _putToOpen = _putToOpen == id ? null : id;
        Render();
        // After opening, the first enabled move-to button gets focus, so the keyboard continues
        // inside the menu.
        if (_putToOpen != null)
            Dispatcher.UIThread.Post(() =>
                Buttons().FirstOrDefault(b => b.IsEffectivelyEnabled
                    && (AutomationProperties.GetAutomationId(b) ?? "").StartsWith("pos-dm-move-to-", StringComparison.Ordinal))?.Focus(NavigationMethod.Tab), DispatcherPriority.Input);
    }

    // Enabled or not, both carry an accessible name; a disabled one with its reason.
    private Button Act(string text, string id, PosDesignStep step, Action run, string itemName, bool primary = false)
    {
        // Ux.Button receives the step's enabled state, so a refused step gives a disabled button.
        var button = Ux.Button(text, id, run, primary ? ButtonKind.Primary : ButtonKind.Secondary, step.Enabled);
        button.Margin = new Avalonia.Thickness(6, 0, 0, 0);
        button.MinHeight = _lib.MinTarget;
        button.MinWidth = Math.Max(button.MinWidth, _lib.MinTarget);
        // "text: itemName" tells apart same-labelled buttons in different rows for screen readers.
        AutomationProperties.SetName(button, text + ": " + itemName);
        // The tooltip and help text are set only when the button is disabled and the refusal
        // resolves to text.
        if (!step.Enabled && step.Refuse is { } r && _lib.Names.Refuse(r, null, null) is { } why)
        {
            ToolTip.SetTip(button, why);
            ToolTip.SetShowOnDisabled(button, true);
            AutomationProperties.SetHelpText(button, why);
        }
        return button;
    }

    /// <summary>
    /// Enabled and disabled buttons of the list body only, in visual tree order; chips and the
    /// own-new button are not included. Arrow navigation and focus restore depend on this order.
    /// </summary>
    private IEnumerable<Button> Buttons() => _body.GetVisualDescendants().OfType<Button>();

    /// <summary>
    /// Null when the sheet is not in a top level or nothing has focus.
    /// </summary>
    private IInputElement? Focused => TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();

    private void OnKey(object? sender, KeyEventArgs e)
    {
        // The context-menu keys: Shift+F10 or the menu key open the focused row's put-to menu.
        if ((e.Key == Key.F10 && e.KeyModifiers == KeyModifiers.Shift)
            || e.Key == Key.Apps)
        {
            // Opens only without a pad slot, and only for a row with no problem, a movable item
            // and at least one target. Otherwise the key returns unhandled.
            if (FocusedItem() is { } focused && _padSlot == null
                && _groups.SelectMany(g => g.Items).FirstOrDefault(i => i.Id == focused) is { Problem: null, CanPutTo: true } it
                && it.PutTo.Count > 0)
            {
                TogglePutTo(focused);
                e.Handled = true;
            }
            return;
        }
        // Shift+Tab from the search box goes to the own-new button.
        if (e.Key == Key.Tab && e.KeyModifiers == KeyModifiers.Shift && Focused == _search
            && _own.IsEffectivelyEnabled)
        {
            _own.Focus(NavigationMethod.Tab);
            e.Handled = true;
            return;
        }
        // Down arrow from the search box enters the list.
        if (Focused is TextBox && e.Key == Key.Down)
        {
            Buttons().FirstOrDefault(b => b.IsEffectivelyEnabled)?.Focus(NavigationMethod.Tab);
            e.Handled = true;
            return;
        }
        // Up and Down step through enabled list buttons. Up from the first one returns to the
        // search box, and Down past the last one is swallowed without moving.
        if (e.Key is (Key.Down or Key.Up) && Focused is Button b)
        {
            var all = Buttons().Where(x => x.IsEffectivelyEnabled).ToList();
            var at = all.IndexOf(b);
            // A focused button outside the list, such as a chip or the own-new button, is not in
            // `all`, so the key is left unhandled.
            if (at < 0) return;
            var next = at + (e.Key == Key.Down ? 1 : -1);
            if (next < 0)
            {
                _search.Focus();
                e.Handled = true;
                return;
            }
            if (next < all.Count) all[next].Focus(NavigationMethod.Tab);
            e.Handled = true;
        }
    }

    private string? FocusedItem()
    {
        // The row card around the focused control, found by its automation id.
        for (Visual? v = Focused as Visual; v != null; v = v.GetVisualParent())
            if (v is UserControl { Tag: string id } u
                && (AutomationProperties.GetAutomationId(u) ?? "").StartsWith("pos-dm-lib-item-", StringComparison.Ordinal)) return id;
        // Null when focus is not inside any row card, including when nothing has focus.
        return null;
    }

    // Enter outside a button puts the first row that can be put; back closes an open put-to menu.
    public bool OnEnter()
    {
        // Returning false lets a focused button handle Enter itself.
        if (Focused is Button) return false;
        // A search still settling is applied first, so Enter takes from what was typed.
        if (_settle.IsEnabled) { _settle.Stop(); Render(); }
        // The first enabled put in display order, across all groups; rows with problems have no
        // enabled put to offer here.
        var first = _groups.SelectMany(g => g.Items).FirstOrDefault(i => i.Put.Enabled);
        // False tells the caller that Enter had nothing to put.
        if (first == null) return false;
        _lib.Put(first, first.Put.Op);
        return true;
    }

    public bool OnBack()
    {
        // With no menu open, back is not consumed and stays with the caller.
        if (_putToOpen == null) return false;
        _putToOpen = null;
        Render();
        return true;
    }
}
