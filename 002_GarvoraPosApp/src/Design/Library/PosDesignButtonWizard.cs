/*
 * Runs a multi-step sheet that creates or edits one custom quick button. Step 1 picks a kind and a
 * reference, step 2 sets the label and icon, and the final step (Last) picks a zone. Every edit
 * replaces the immutable draft `_d` through a `with` expression and then calls Render, which
 * rebuilds the whole body for the current step and works out the visibility and enabled state of
 * Back, Next and Done. Reference lists come from the library's `_refs` snapshot, which is swapped
 * on the UI thread once links arrive. Closing compares `_d` with the baseline `_start` and asks
 * for confirmation only when they differ.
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
using Garvora.Pos.App;
using Garvora.Pos.App.Design;
using Garvora.Pos.App.Design.Commands;
using Garvora.Pos.App.Design.Inspector;
using Garvora.Pos.App.Design.TextInput;
using Garvora.Pos.App.Screens;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Design.Keyboard;
using Garvora.Pos.Design.Look;
using Garvora.Pos.Design.Model;
using Garvora.Pos.Design.Texts;
using Garvora.Pos.Icons;
using Garvora.UI.Theme;

namespace Garvora.Pos.App.Design.Library;

/// <summary>Π.3 — the quick-button wizard: 1 kind (+ref) · 2 text·icon · 3 where ([DESIGN.md §10.4·§10.10](../../../../DESIGN.md)).</summary>
public sealed partial class PosDesignButtonWizard : UserControl, IPosSheet
{
    private readonly PosDesignLibrary _lib;
    /// <summary>
    /// The button being edited, or null for a new one; DoneOp receives it to choose the operation.
    /// </summary>
    private readonly PosCustomButton? _before;
    private readonly int? _padSlot;
    private readonly Button _back, _next, _done;
    private readonly StackPanel _body = new();
    private readonly TextBlock _stepBadge = Ux.Caption("");
    /// <summary>
    /// `_d` is the live draft and `_start` is the baseline; DraftChanges between the two decides
    /// whether closing must ask first.
    /// </summary>
    private PosDesignCbDraft _d, _start;
    /// <summary>
    /// `_refsMax` caps how many found references the picker lists, starting at 60 and growing by 60
    /// per "more".
    /// </summary>
    private int _step, _refsMax = 60;
    /// <summary>
    /// `_asking` stops a second discard confirmation from opening while one is already up;
    /// `_iconsOpen` toggles the icon grid in step 2.
    /// </summary>
    private bool _asking, _iconsOpen;
    private PosDesignCbRefs _refs;
    /// <summary>
    /// Set only while step 1 shows its search box; OnKey and OnEnter treat a non-null value as "the
    /// picker is on screen".
    /// </summary>
    private TextBox? _refSearch;
    private string _refQuery = "", _iconQuery = "";

    public PosDesignButtonWizard(PosDesignLibrary lib, PosDesignCbDraft draft, int step,
        PosCustomButton? before = null, int? padSlot = null)
    {
        _lib = lib; _d = draft; _step = step; _before = before; _padSlot = padSlot;
        // A pad slot forces the zone to functionPad at that index before the baseline is taken.
        if (padSlot is { } slot) _d = _d with { Zone = "functionPad", Index = slot };
        // The baseline is copied after the pad-slot override, so Changes counts only edits the
        // user makes.
        _start = _d;
        // The snapshot may not hold links yet; LinksLoaded is the callback that swaps in a fresh
        // one.
        _refs = lib.Refs(LinksLoaded);
        AutomationProperties.SetAutomationId(_stepBadge, "pos-dm-cb-step");
        var cancel = Ux.Button(PosAppStrings.DesignModeCancel, "pos-dm-cb-cancel", TryClose);
        _back = Ux.Button(PosAppStrings.DesignModeCbBack, "pos-dm-cb-back", Back);
        _next = Ux.Button(PosAppStrings.DesignModeCbNext, "pos-dm-cb-next", Next, ButtonKind.Primary);
        _done = Ux.Button(PosAppStrings.DesignModeCbDone, "pos-dm-cb-done", Done, ButtonKind.Primary);
        // The action row may wrap, yet every button keeps its own target (DESIGN.md §2·§10.15).
        foreach (var b in new[] { cancel, _back, _next, _done }) b.MinHeight = Math.Max(b.MinHeight, lib.MinTarget);
        Content = PosSheet.Frame(PosAppStrings.DesignModeCbTitle, _body, TryClose,
            "pos-dm-cb", PosSheet.Actions(cancel, _back, _next, _done), null, _stepBadge, true, true);
        // The bottom padding follows the inset that the text-input tracker reports, so the actions
        // stay clear of it.
        PosDesignTextInput.TrackInset(this, inset => Padding = new Thickness(0, 0, 0, inset));
        // A tunnelling handler sees Up and Down before the focused control does, which lets OnKey
        // move between the search box and the list.
        AddHandler(KeyDownEvent, OnKey, RoutingStrategies.Tunnel);
        Render();
    }

    /// <summary>The picker's links mirror loaded — re-pick the ready side (§10.4, no loading state).</summary>
    private void LinksLoaded() => Dispatcher.UIThread.Post(() => { _refs = _lib.Refs(null); Render(); });

    /// <summary>The focused element — read from the top level, which owns the focus manager.</summary>
    private IInputElement? Focused => TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();

    private void Render()
    {
        var keep = FocusedId();                      // the IM-mirror's rebuild steals focus (§8 routing rule).
        // The badge text is built from the localized step template, the current step and Last.
        _stepBadge.Text = PosDesignLibraryRules.StepText(PosAppStrings.Table.Get("DesignModeCbStep"), _step, Last);
        _body.Children.Clear();
        // Cleared on every rebuild so that only RenderKind sets it again; on other steps Enter and
        // the arrow keys fall back to their plain meaning.
        _refSearch = null;
        switch (_step)
        {
            case 1: RenderKind(); break;
            case 2: RenderLook(); break;
            default: RenderZone(); break;
        }
        _back.IsVisible = _step > 1;
        _next.IsVisible = _step < Last;
        _done.IsVisible = _step == Last;
        // Next is gated only on step 1, where both kind and reference must be set; on later steps
        // it is always enabled.
        _next.IsEnabled = _step != 1 || (_d.Kind != null && _d.Ref != null);
        // Done needs a non-null operation from DoneOp, and on step 3 the chosen zone must still be
        // open.
        _done.IsEnabled = _step == Last && PosDesignLibraryRules.DoneOp(_d, _before) != null
                          && (_step != 3 || ZoneOk(_d.Zone));
        // Focus is restored after the rebuild, using the id captured before the body was cleared.
        RestoreFocus(keep);
    }

    /// <summary>The focused element's id, when focus is inside this wizard.</summary>
    private string? FocusedId() => Focused is Control c
        && _body.IsVisualAncestorOf(c) ? AutomationProperties.GetAutomationId(c) is { Length: > 0 } id ? id : null : null;

    /// <summary>Re-focuses the remembered element once the panel rebuilt, unless focus is already
    /// inside the panel again.</summary>
    private void RestoreFocus(string? id)
    {
        if (id == null) return;
        // Posted at Input priority, so the lookup runs after the rebuilt controls exist instead of
        // inside Render.
        Dispatcher.UIThread.Post(() =>
        {
            if (Focused is Visual v && _body.IsVisualAncestorOf(v)) return;   // moved by hand since
            // The first enabled, focusable descendant carrying the remembered automation id gets
            // focus; if none matches, focus stays where it is.
            _body.GetVisualDescendants().OfType<Control>()
                .FirstOrDefault(x => x.IsEffectivelyEnabled && x.Focusable
                                     && AutomationProperties.GetAutomationId(x) == id)?.Focus(NavigationMethod.Tab);
        }, DispatcherPriority.Input);
    }

    // ---- step 1 · kind + picker ------------------------------------------------

    private void RenderKind()
    {
        // The limit banner appears only for a new button; an edit does not add to the count.
        if (!_d.Editing && _lib.AtLimit) _body.Children.Add(LimitBanner());
        var row = new WrapPanel { Margin = new Thickness(0, 4, 0, 8) };
        var missing = new List<string>();
        foreach (var k in PosDesignLibraryRules.Kinds(_refs))
        {
            var mine = k.Enabled && (!_d.Editing || k.Kind == _d.Kind);   // edit lists the own kind, disabled
            if (!_d.Editing && _lib.AtLimit) mine = false;                 // new — capacity gates it
            // Copied into a local so each chip's click closure captures its own kind.
            var kind = k.Kind;
            var kindName = KindName(kind);
            var chip = Ux.Chip(kindName, _d.Kind == kind, "pos-dm-cb-kind-" + k.Tail,
                () => { if (_d.Kind == kind) return;
                        _d = _d with { Kind = kind, Ref = null, RefName = null };   // → picker re-sorts
                        _refQuery = ""; _refsMax = 60; Render(); });
            chip.IsEnabled = mine;
            chip.Margin = new Thickness(0, 0, 6, 6);
            chip.MinHeight = chip.MinWidth = _lib.MinTarget;
            // Screen readers get "selected" on the current kind and an empty status on the rest.
            AutomationProperties.SetItemStatus(chip, _d.Kind == kind ? "selected" : "");
            if (k.Why != null)
            {
                // Known refusal codes map to fixed strings; any other code uses the library's
                // "ref" refusal text, or the raw code if that is null.
                var reason = k.Why switch
                {
                    "noQuickSets" => PosAppStrings.DesignModeCbNoQuickSets,
                    "noLinks" => PosAppStrings.DesignModeCbNoLinks,
                    "noMenu" => PosAppStrings.PosMenuEmpty,
                    _ => _lib.Names.Refuse("ref") ?? k.Why,
                };
                ToolTip.SetTip(chip, reason);
                // Only a new button lists the refusals as text under the row; an edit shows them
                // as tooltips only.
                if (!_d.Editing) missing.Add(kindName + " — " + reason);
                ToolTip.SetShowOnDisabled(chip, true);
                AutomationProperties.SetHelpText(chip, reason);
            }
            row.Children.Add(chip);
        }
        _body.Children.Add(row);
        if (missing.Count > 0)
        {
            var missingText = Ux.Caption(string.Join("\n", missing));
            missingText.TextWrapping = TextWrapping.Wrap;
            missingText.Margin = new Thickness(0, 0, 0, 8);
            _body.Children.Add(missingText);
        }
        var kindNow = _d.Kind;
        // Until a kind is chosen, step 1 shows only the chips.
        if (kindNow == null) return;

        if (kindNow == "link" && _refs.LinkFailed)
        {
            // The fetch answered with an error — one retry, not a picker with no way out (§12).
            _body.Children.Add(Ux.Banner(PosAppStrings.SyncLoadFailed, BannerTone.Warning, "pos-dm-cb-links-error"));
            // Retry replaces the snapshot with the one RetryLinks returns and rebuilds, which
            // clears the error view if that snapshot no longer reports a failure.
            var retry = Ux.Button(PosAppStrings.DesignModeSaveRetry, "pos-dm-cb-links-retry",
                () => { _refs = _lib.RetryLinks(LinksLoaded); Render(); });
            retry.MinHeight = _lib.MinTarget;
            retry.HorizontalAlignment = HorizontalAlignment.Left;
            retry.Margin = new Thickness(0, 8, 0, 0);
            _body.Children.Add(retry);
            return;
        }
        // The box starts with the remembered query, so a rebuild of the step keeps what was typed.
        var search = Ux.Input("pos-dm-cb-search", PosAppStrings.DesignModeLibSearch, _refQuery);
        PosDesignTextInput.Attach(search, PosDesignFieldKind.Search, _lib.Shell.Session.Locale);
        var list = new StackPanel();
        search.TextChanged += (_, _) =>
        {
            var text = search.Text ?? "";
            if (text == _refQuery) return;    // unchanged text — nothing to rebuild (§1)
            _refQuery = text;
            // A new query starts the paging over at 60 entries.
            _refsMax = 60;
            RebuildRefs();
        };

        // Rebuilds only the list, not the body, so the search box keeps its caret and focus while
        // the user types.
        void RebuildRefs()
        {
            list.Children.Clear();
            // A null pool means the references for this kind are not there yet, so a placeholder
            // shows instead of an empty result.
            if (_refs.Of(kindNow) is not { } pool) { list.Children.Add(Ux.Muted("…")); return; }
            // FindRefsPage returns the page of matches and a second number; when that number is
            // larger than the page, a count caption and a "more" button follow the list.
            var (found, rest) = PosDesignLibraryRules.FindRefsPage(pool, _refQuery, _refsMax);
            if (found.Count == 0) { list.Children.Add(Ux.Muted(PosAppStrings.DesignModeLibEmpty)); return; }
            foreach (var r in found)
            {
                var hint = r.Hint is { Length: > 0 } ? r.Name + " · " + r.Hint : r.Name;
                var item = Ux.ListItem(hint, "pos-dm-cb-ref-" + PosDesignLibraryRules.RefTail(r.Id),
                    () => Pick(r), _d.Ref == r.Id);
                item.MinHeight = _lib.MinTarget;
                AutomationProperties.SetItemStatus(item, _d.Ref == r.Id ? "selected" : "");
                list.Children.Add(item);
            }
            if (rest > found.Count)      // "23 of 200" — the remainder names itself (§6·§10.4)
            {
                var count = Ux.Caption(PosAppStrings.DesignModeZoneCount(found.Count, rest));
                AutomationProperties.SetAutomationId(count, "pos-dm-cb-refs-count");
                count.Margin = new Thickness(0, 8, 0, 4);
                list.Children.Add(count);
                var more = Ux.Button(PosAppStrings.DesignModeMore, "pos-dm-cb-refs-more",
                    () => { _refsMax += 60; RebuildRefs(); });
                more.MinHeight = _lib.MinTarget;
                more.HorizontalAlignment = HorizontalAlignment.Left;
                list.Children.Add(more);
            }
        }

        // `_refSearch` stays set: Enter picks the top hit (§6).
        _body.Children.Add(search);
        list.Margin = new Thickness(0, 6, 0, 0);
        _body.Children.Add(list);
        RebuildRefs();
        _refSearch = search;
        // ...and the opening focus goes to it — it is this step's first content.
        Dispatcher.UIThread.Post(() =>
        {
            // The posted focus is dropped if the step changed or a later Render replaced this
            // search box in the meantime.
            if (_step != 1 || _refSearch != search) return;
            if (Focused is Visual v && _body.IsVisualAncestorOf(v)) return;
            search.Focus();
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Picking a reference jumps straight to step 2 without going through Next, because a picked
    /// reference already meets Next's condition.
    /// </summary>
    private void Pick(PosDesignCbRef r)
    {
        _d = _d with { Ref = r.Id, RefName = r.Name };
        _step = 2;
        Render();
    }

    /// <summary>The references the picker shows now — what Enter picks from (§6).</summary>
    private IReadOnlyList<PosDesignCbRef>? FoundRefs() =>
        _d.Kind is { } k && _refs.Of(k) is { } pool
            ? PosDesignLibraryRules.FindRefsPage(pool, _refQuery, _refsMax).Item1 : [];

    /// <summary>↑/↓ step from the search through the found references (§6).</summary>
    private void OnKey(object? sender, KeyEventArgs e)
    {
        // Only plain Up and Down on step 1 are handled; every other key or step passes through.
        if (_step != 1 || e.KeyModifiers != KeyModifiers.None || e.Key is not (Key.Up or Key.Down)) return;
        var caps = _body.GetVisualDescendants().OfType<Button>()
            .Where(b => b.IsEffectivelyEnabled
                        && AutomationProperties.GetAutomationId(b) is { } id
                        && (id.StartsWith("pos-dm-cb-ref-", StringComparison.Ordinal) || id == "pos-dm-cb-refs-more"))
            .ToList();                           // the order they render in
        if (caps.Count == 0) return;
        // From the search box only Down does anything; Up there is left to the control.
        if (_refSearch is { } search && Focused == search)
        {
            if (e.Key != Key.Down) return;
            caps[0].Focus(NavigationMethod.Tab);   // out of the search into the list
            e.Handled = true;
            return;
        }
        // The key is handled only when focus sits on one of the collected list buttons.
        if (Focused is not Button focused) return;
        var at = caps.IndexOf(focused);
        if (at < 0) return;
        var next = at + (e.Key == Key.Down ? 1 : -1);
        if (next < 0) _refSearch?.Focus();   // from the first back to the search
        else if (next < caps.Count) caps[next].Focus(NavigationMethod.Tab);
        e.Handled = true;
    }

    /// <summary>
    /// Any kind other than the three named ones is shown with the link name.
    /// </summary>
    private static string KindName(string kind) => kind switch
    {
        "dish" => PosAppStrings.DesignModeCbKindDish, "category" => PosAppStrings.DesignModeCbKindCategory,
        "quickSet" => PosAppStrings.DesignModeCbKindQuickSet, _ => PosAppStrings.DesignModeCbKindLink,
    };

    // ---- step 2 · text · icon --------------------------------------------------

    private void RenderLook()
    {
        // The field allows 32 UTF-16 chars, but Refresh enforces the real limit of 16 code points.
        var field = Ux.Input("pos-dm-cb-label", PosAppStrings.DesignModeLabelField, _d.Label ?? "", maxLength: 32);
        PosDesignTextInput.Attach(field, PosDesignFieldKind.Plain, _lib.Shell.Session.Locale);
        var count = Ux.Caption("");
        AutomationProperties.SetAutomationId(count, "pos-dm-label-count");
        var preview = new Button { IsHitTestVisible = false, Focusable = false, IsTabStop = false,
                                   Margin = new Thickness(0, 8, 0, 8), HorizontalAlignment = HorizontalAlignment.Left };
        preview.Pos(Ux.RoleStyle(ButtonKind.Normal));

        void Refresh()
        {
            // The label holds 16 code points: clamp before writing, so an over-long label
            // never reaches the draft.
            var raw = field.Text ?? "";
            var n = PosDesignEditRules.LabelLength(raw);
            // Writing the clamped text raises TextChanged again, so Refresh runs anew on the
            // shorter value; this pass returns without touching the draft.
            if (n > 16) { field.Text = PosDesignJson.TakeCodePoints(raw, 16); field.CaretIndex = field.Text?.Length ?? 0; return; }
            // A blank or whitespace-only label is stored as null, so the button falls back to its
            // reference's name.
            _d = _d with { Label = string.IsNullOrWhiteSpace(raw) ? null : raw };
            count.Text = PosAppStrings.DesignModeLabelCount(n);
            // The preview text falls back from the label to the reference name, then to the
            // reference id, then to empty.
            var shown = PosDesignLibraryRules.LabelFor(_d) ?? _d.RefName ?? _d.Ref ?? "";
            // The icon falls back from the chosen icon to the item icon for the business type (for
            // dishes), then to the catalog icon for the kind, then to "star".
            var icon = _d.Icon ?? (_d.Kind == "dish" ? PosCustomButtonActions.ItemIcon(_lib.BusinessType)
                                                     : _d.Kind is { } k ? PosDesignCatalog.CustomButtonIcon(k) : null) ?? "star";
            PosIconName glyph = default;
            // A name that does not parse to a glyph leaves the preview showing text only.
            preview.Content = PosIcons.TryParse(icon, out glyph) ? PosActionIcon.Row(glyph, new TextBlock { Text = shown }) : shown;
            // The control face follows the look — the preview reads the same as the chip would.
            AutomationProperties.SetName(preview, shown);                      // as Save behind the name (§10.4)
            // Typing does not call Render, so Done's state is updated here directly; the zone
            // check is left to Render and Done.
            _done.IsEnabled = _step == Last && PosDesignLibraryRules.DoneOp(_d, _before) != null;
        }
        field.TextChanged += (_, _) => Refresh();
        _body.Children.Add(Ux.Labeled(PosAppStrings.DesignModeLabelField, field));
        _body.Children.Add(count);
        // With no kind set, the kind shown defaults to the dish name.
        _body.Children.Add(Ux.Muted((_d.RefName ?? _d.Ref ?? "") + " — " + KindName(_d.Kind ?? "dish")));
        _body.Children.Add(preview);
        _body.Children.Add(Ux.Muted(PosAppStrings.DesignModeLabelNotTranslated));

        // Toggling the grid rebuilds the whole step; the label survives because Refresh has
        // already written it to the draft.
        var icons = Ux.Button(PosAppStrings.DesignModeActIcon + (_d.Icon != null ? ": " + _d.Icon : ""), "pos-dm-cb-icon",
            () => { _iconsOpen = !_iconsOpen; Render(); });
        icons.MinHeight = _lib.MinTarget;
        AutomationProperties.SetItemStatus(icons, _iconsOpen ? "expanded" : "collapsed");
        icons.HorizontalAlignment = HorizontalAlignment.Left;
        icons.Margin = new Thickness(0, 8, 0, 4);
        _body.Children.Add(icons);
        if (_iconsOpen) _body.Children.Add(IconGrid());
        Refresh();
        if (!_iconsOpen)    // the keyboard lands inside the step (§7)
            Dispatcher.UIThread.Post(() => field.Focus(), DispatcherPriority.Background);
    }

    private Control IconGrid()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        var search = Ux.Input("pos-dm-icon-search", PosAppStrings.DesignModeIconSearch, _iconQuery);
        PosDesignTextInput.Attach(search, PosDesignFieldKind.Search, _lib.Shell.Session.Locale);
        var grid = new WrapPanel { Margin = new Thickness(0, 6, 0, 6) };

        void Rebuild()
        {
            grid.Children.Clear();
            PosIconName glyph = default;
            // Icon names matching the current query are laid out as a grid of tiles.
            foreach (var name in PosDesignIconSearch.Find(_iconQuery, PosDesignIconWords.All))
            {
                if (!PosIcons.TryParse(name, out glyph)) continue;       // names without a glyph stay out
                var tile = Ux.Text(name, "Garvora.Text.Caption", null, wrap: false);
                tile.TextAlignment = TextAlignment.Center;
                var box = PosActionIcon.Glyph(glyph, tile);
                // Each glyph box is fixed at 28 by 28, while the tile button keeps the library's
                // minimum target.
                box.Width = box.Height = 28;
                var ghost = new Button { Content = box, Margin = new Thickness(0, 0, 6, 6) };
                ToolTip.SetTip(ghost, name);
                // The current icon uses the primary style and is marked "current" for assistive
                // tech.
                ghost.Pos(Ux.RoleStyle(name == _d.Icon ? ButtonKind.Primary : ButtonKind.Normal));
                ghost.MinWidth = ghost.MinHeight = _lib.MinTarget;
                AutomationProperties.SetAutomationId(ghost, "pos-dm-icon-" + name);
                AutomationProperties.SetName(ghost, name);
                if (name == _d.Icon) AutomationProperties.SetItemStatus(ghost, "current");
                // Choosing an icon also closes the grid, and the rebuild returns the keyboard to
                // the label field.
                ghost.Click += (_, _) => { _d = _d with { Icon = name }; _iconsOpen = false; Render(); };
                grid.Children.Add(ghost);
            }
        }

        // Typing in the icon search rebuilds only the grid, keeping focus in the search box.
        search.TextChanged += (_, _) => { _iconQuery = search.Text ?? ""; Rebuild(); };
        panel.Children.Add(Ux.Labeled(PosAppStrings.DesignModeIconSearch, search));
        // The reset button is disabled when no icon is set, since the default is already in use.
        var clear = Ux.Button(PosAppStrings.DesignModeIconDefault, "pos-dm-icon-clear",
            () => { _d = _d with { Icon = null }; _iconsOpen = false; Render(); }, enabled: _d.Icon != null);
        clear.MinHeight = _lib.MinTarget;
        panel.Children.Add(Ux.Wide(clear));
        panel.Children.Add(grid);
        Rebuild();
        return panel;
    }

    // ---- step 3 · where --------------------------------------------------------

    /// <summary>Is the zone still takeable here?</summary>
    private bool ZoneOk(string? zone) => zone != null && _lib.Rules is { } rules
                                         && PosDesignLibraryRules.Zones(rules, _d).FirstOrDefault(z => z.Zone == zone)?.Step.Enabled == true;

    private void RenderZone()
    {
        var names = _lib.Names;
        // As in step 1, only a new button shows the limit banner.
        if (!_d.Editing && _lib.AtLimit) _body.Children.Add(LimitBanner());
        _body.Children.Add(Ux.Section(PosAppStrings.DesignModeCbWhere));
        // Without zone rules, the step shows only its heading, and Done stays disabled because
        // ZoneOk fails.
        if (_lib.Rules is not { } rules) return;
        Panel zones = _lib.Narrow
            ? new UniformGrid { Columns = 2 }              // one eye per zone (§6)
            : new StackPanel();
        foreach (var z in PosDesignLibraryRules.Zones(rules, _d))
        {
            var zone = z.Zone;
            var box = new StackPanel();
            var pick = Ux.ListItem(names.ZoneName(zone) ?? zone, "pos-dm-cb-zone-" + PosDesignEditRules.Kebab(zone),
                () => { _d = _d with { Zone = zone, Index = null }; Render(); }, _d.Zone == zone);
            pick.IsEnabled = z.Step.Enabled;
            pick.MinHeight = _lib.MinTarget;
            AutomationProperties.SetItemStatus(pick, _d.Zone == zone ? "selected" : "");
            box.Children.Add(pick);
            // A closed zone shows its reason as a tooltip, as help text and as a caption, but only
            // when Refuse maps the code to text.
            if (!z.Step.Enabled && z.Step.Refuse is { } why)
            {
                var reason = names.Refuse(why);
                if (reason != null)
                {
                    ToolTip.SetTip(pick, reason);
                    ToolTip.SetShowOnDisabled(pick, true);
                    AutomationProperties.SetHelpText(pick, reason);
                    var reasonText = Ux.Caption(reason);
                    reasonText.TextWrapping = TextWrapping.Wrap;
                    reasonText.Margin = new Thickness(8, -2, 0, 6);
                    box.Children.Add(reasonText);
                }
            }
            zones.Children.Add(box);
        }
        _body.Children.Add(zones);
        // The selected zone, else the first open one, takes focus (DESIGN.md §7).
        Dispatcher.UIThread.Post(() =>
        {
            // The posted focus is dropped if the user has already left step 3.
            if (_step != 3) return;
            if (Focused is Visual v && _body.IsVisualAncestorOf(v)) return;   // the user moved on
            var buttons = zones.GetVisualDescendants().OfType<Button>()
                               .Where(b => b.IsEffectivelyEnabled).ToList();
            // Only enabled zone buttons qualify, and a "selected" status wins over list order.
            var target = buttons.FirstOrDefault(b => AutomationProperties.GetItemStatus(b) == "selected")
                         ?? buttons.FirstOrDefault();
            target?.Focus(NavigationMethod.Tab);
        }, DispatcherPriority.Background);

        if (_d.Zone is { } z2)
        {
            // The trailing number is the zone's current order count plus one, so a zone with four
            // entries shows "· 5".
            var summary = Ux.Muted("＋ " + (PosDesignLibraryRules.LabelFor(_d) ?? _d.RefName ?? _d.Ref ?? "")
                                   + " → " + (names.ZoneName(z2) ?? z2) + " · "
                                   + (rules.Order(z2).Count + 1).ToString(CultureInfo.InvariantCulture));
            summary.Margin = new Thickness(0, 8, 0, 0);
            _body.Children.Add(summary);
        }
    }

    private static Control LimitBanner() => Ux.Banner(PosAppStrings.DesignModeCbLimit, BannerTone.Warning, "pos-dm-cb-limit");

    // ---- transitions -----------------------------------------------------------

    private void Back()
    {
        if (_step <= 1) return;
        // Going back also closes the icon grid, so step 2 always opens with focus on the label.
        _step--; _iconsOpen = false;
        Render();
    }

    private void Next()
    {
        // The same conditions as Next's enabled state, so a keyboard Enter cannot skip past an
        // incomplete step 1.
        if (_step >= Last || (_step == 1 && (_d.Kind == null || _d.Ref == null))) return;
        _step++;
        if (_step == 3 && _d.Zone == null)      // entered for the first time — the last used zone is preselected
            if (_lib.LastZone is { } last && ZoneOk(last))
            { _d = _d with { Zone = last }; _start = _start with { Zone = last }; }   // not a change
        Render();
    }

    private void Done()
    {
        // A null operation means the draft cannot be finished yet, so Done does nothing.
        var op = PosDesignLibraryRules.DoneOp(_d, _before);
        if (op == null) return;
        if (_step == 3 && !ZoneOk(_d.Zone)) return;   // the zone is no longer takeable
        // The zone is remembered for the next wizard only when FinishWizard reports success from
        // step 3.
        if (_lib.FinishWizard(_d, op) && _step == 3) _lib.LastZone = _d.Zone;
    }

    // ---- discard ---------------------------------------------------------------

    private int Changes => PosDesignLibraryRules.DraftChanges(_start, _d);

    private void TryClose()
    {
        // With no changes the sheet closes at once; otherwise the user is asked first.
        if (Changes == 0) { _lib.Shell.Close(this); return; }
        AskDiscard();
    }

    private void AskDiscard()
    {
        // Set here and cleared by the confirm's second callback, so repeated close attempts open
        // only one confirmation.
        if (_asking) return;
        _asking = true;
        // The confirm is opened in a posted callback, so it appears after the current handler
        // returns.
        Dispatcher.UIThread.Post(() =>
            _lib.Shell.Open(new PosDesignDiscardConfirm(_lib, Changes,
                () => _lib.Shell.Close(this), () => _asking = false),
                "design-own-button", SheetPlacement.Center, 440));
    }

    /// <summary>
    /// When there are changes, asking the sheet whether it can be dismissed also opens the discard
    /// confirmation and refuses for now.
    /// </summary>
    public bool CanDismiss { get { if (Changes == 0) return true; AskDiscard(); return false; } }

    public bool OnEnter()
    {
        // The top-hit rule applies only on step 1 while the search box holds focus.
        if (_step == 1 && _refSearch is { } search && ReferenceEquals(Focused, search))
        {
            // Enter picks the top hit unless the current pick is already among the found
            // references (DESIGN.md §6); otherwise Enter keeps its plain meaning.
            if (FoundRefs() is { Count: > 0 } found && found.All(x => x.Id != _d.Ref)) { Pick(found[0]); return true; }
        }
        // Otherwise Enter advances, or on the last step finishes, and always reports the key as
        // handled.
        if (_step < Last) Next(); else Done();
        return true;
    }

    public bool OnBack()
    {
        // Back closes the icon grid first, before it ever changes steps.
        if (_iconsOpen) { _iconsOpen = false; Render(); return true; }
        // On step 1 it returns false, leaving the back action to the host.
        if (_step <= 1) return false;
        Back();
        return true;
    }
}
