/*
 * Builds a flat list of layout elements grouped by zone, and rebuilds it from scratch on every
 * Render using the editor rules and the shared view state. Render asks PosDesignListRules for the
 * groups and a flat entry list that skips collapsed zones. It then recreates the jump bar, the
 * headers and the rows, and records each host control by key so the focus ring and scrolling can
 * find it. Click handlers and TryKey set the focus key first, then either call the editor or mode,
 * or re-render directly. Collapsed zones, focus key, open move menu and its highlighted target
 * persist across renders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Pos.App;
using Garvora.Pos.App.Design.Commands;
using Garvora.Pos.App.Design.Fit;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;

namespace Garvora.Pos.App.Design.ListMode;

/// <summary>
/// Режим списка: плоский просмотр раскладки по зонам (имя | вкл | вверх | вниз | другая зона | открыть).
/// </summary>
public sealed class PosDesignListView : Grid
{
    private readonly PosDesignViewState _vs;
    private readonly ScrollViewer _scroll;
    private readonly StackPanel _col;
    private readonly WrapPanel _jump = new();
    private readonly ScrollViewer _jumpScroll;
    /// <summary>
    /// Set only by Jump and consumed by the next BringFocusIntoView, which then scrolls that zone
    /// header to the top instead of just into view.
    /// </summary>
    private string? _jumpTo;
    /// <summary>
    /// Zone ids whose rows are folded away, compared ordinally; it starts with "hidden" so the
    /// group of hidden elements begins collapsed.
    /// </summary>
    private readonly HashSet<string> _collapsed = new(StringComparer.Ordinal) { "hidden" };
    private IReadOnlyList<PosDesignListGroup> _groups = [];
    private IReadOnlyList<PosDesignListEntry> _entries = [];
    /// <summary>
    /// Maps focus keys (a row id or "zone:" plus zone) to the host controls built by the last
    /// Render; cleared at the start of each render.
    /// </summary>
    private readonly Dictionary<string, Control> _rowsByKey = new(StringComparer.Ordinal);
    /// <summary>
    /// Either a row id or "zone:" plus a zone id for a header; the control with this key gets the
    /// dashed focus ring.
    /// </summary>
    private string? _focusKey;
    /// <summary>
    /// Id of the row whose move menu is open, or null when no menu is open.
    /// </summary>
    private string? _moveOpen;
    /// <summary>
    /// Index into _moveButtons of the highlighted move target; -1 while no menu is open.
    /// </summary>
    private int _moveFocus = -1;
    /// <summary>
    /// Refilled by MoveMenu on each render in the order of row.Moves, so an index here matches the
    /// same index in the owner's Moves.
    /// </summary>
    private readonly List<Button> _moveButtons = [];

    /// <summary>
    /// The view starts invisible; grid row 0 holds the horizontal zone jump bar and row 1 the
    /// vertically scrolling column of headers and rows.
    /// </summary>
    public PosDesignListView(PosDesignViewState vs)
    {
        _vs = vs;
        IsVisible = false;
        Ux.Res(this, Panel.BackgroundProperty, "Pos.BgApp");
        AutomationProperties.SetAutomationId(this, "pos-dm-list");
        AutomationProperties.SetName(this, PosAppStrings.DesignModeListTitle);
        RowDefinitions = new RowDefinitions("Auto,*");
        _jumpScroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
            Margin = new Thickness(8, 8, 8, 0),
            Content = _jump,
        };
        Children.Add(_jumpScroll);
        _scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
            Content = _col = new StackPanel(),
        };
        Grid.SetRow(_scroll, 1);
        Children.Add(_scroll);
    }

    /// <summary>
    /// Without rules it returns before clearing anything, so the previous content stays on screen.
    /// </summary>
    public void Render()
    {
        var rules = _vs.Editor.Rules;
        if (rules == null) return;
        var layout = _vs.Layout;
        _groups = PosDesignListRules.Build(rules, _vs.OnScreen, _vs.SizeOf, _vs.Touch, _vs.DipPerMm);
        _entries = PosDesignListRules.Entries(_groups, _collapsed);
        // If the focused row is no longer among the entries, for example because its zone was
        // collapsed, focus falls back to that zone's header.
        if (_focusKey != null && PosDesignListRules.IndexOf(_entries, _groups, _focusKey) < 0)
        {
            var zone = _groups.FirstOrDefault(g => g.Rows.Any(r => r.Id == _focusKey));
            if (zone != null) _focusKey = "zone:" + zone.Zone;
        }
        var selected = _vs.Mode.Session?.Selected;
        // The session selection takes focus only when its entry is visible and no move menu is
        // open, so keyboard navigation inside a menu is not pulled away.
        if (selected != null && _focusKey != selected && PosDesignListRules.IndexOf(_entries, _groups, selected) >= 0 && _moveOpen == null)
            _focusKey = selected;

        _col.Children.Clear();
        _rowsByKey.Clear();
        _moveButtons.Clear();
        _col.Margin = new Thickness(8, 8, 8, 8);
        _col.MaxWidth = layout.ListWidth - 16;
        _col.HorizontalAlignment = HorizontalAlignment.Left;
        // With the list panel at the bottom and an element selected, the trailing spacer is
        // min(320, Height/2): Height 500 gives 250, Height 800 gives 320; otherwise it is 8.
        var tail = layout.ListPanel == PosDesignPanelPlacement.Bottom && _vs.Mode.Session?.Selected != null
            ? Math.Min(320, layout.Height / 2)
            : 8;
        RenderJump(layout);
        for (var g = 0; g < _groups.Count; g++)
        {
            var group = _groups[g];
            // An empty hidden group is skipped entirely; a collapsed group keeps its header but
            // renders no rows.
            if (group.Hidden && group.Rows.Count == 0) continue;
            _col.Children.Add(Header(group, layout));
            if (_collapsed.Contains(group.Zone)) continue;
            foreach (var row in group.Rows) _col.Children.Add(Row(row, layout));
        }
        _col.Children.Add(new Border { Height = tail });
        BringFocusIntoView();
    }

    /// <summary>
    /// The hidden group is sorted first, and the stable OrderBy keeps the other zones in their
    /// built order. The bar shows only when there are at least two groups, and it scrolls
    /// horizontally only in narrow mode.
    /// </summary>
    private void RenderJump(PosDesignFitLayout layout)
    {
        _jump.Children.Clear();
        var rows = _groups
            .Where(g => !g.Hidden || g.Rows.Count > 0)
            .OrderBy(g => g.Hidden ? 0 : 1)
            .ToList();
        _jumpScroll.IsVisible = rows.Count > 1;
        _jumpScroll.HorizontalScrollBarVisibility = layout.Mode == PosDesignLayoutMode.Narrow
            ? ScrollBarVisibility.Auto
            : ScrollBarVisibility.Disabled;
        foreach (var group in rows)
        {
            var zone = group.Zone;
            var text = group.Hidden ? PosAppStrings.DesignModeListHidden(group.Rows.Count) : ZoneName(zone);
            var button = Ux.Button(text, group.JumpId, () => Jump(zone), ButtonKind.Normal, true);
            button.MinHeight = layout.MinTargetDip;
            button.MinWidth = layout.MinTargetDip;
            // Not focusable: keyboard input reaches this view through TryKey, not through focus on
            // these buttons.
            button.Focusable = false;
            button.Margin = new Thickness(0, 0, 6, 4);
            if (group.Fit.Warn) Ux.Res(button, TemplatedControl.ForegroundProperty, "Pos.Warning");
            AutomationProperties.SetName(button, text);
            _jump.Children.Add(button);
        }
    }

    /// <summary>
    /// Closes any move menu, expands the zone, clears the selection and re-renders; _jumpTo then
    /// makes BringFocusIntoView put the header at the top.
    /// </summary>
    private void Jump(string zone)
    {
        _moveOpen = null;
        _moveFocus = -1;
        _collapsed.Remove(zone);
        _focusKey = "zone:" + zone;
        _jumpTo = _focusKey;
        if (_vs.Mode.Session?.Selected != null) _vs.Mode.Select(null);
        Render();
    }

    /// <summary>
    /// The hidden zone gets an empty name; other zones use the display name, falling back to the
    /// raw zone id.
    /// </summary>
    private string ZoneName(string zone) =>
        zone == "hidden" ? "" : _vs.Mode.Names.ZoneName(zone) ?? zone;

    /// <summary>
    /// Here "open" is true when the zone is collapsed, which shows the ▸ arrow. The count passes
    /// fitting rows and overflow separately: 7 rows with 2 overflowing gives 5 and 2.
    /// </summary>
    private Control Header(PosDesignListGroup group, PosDesignFitLayout layout)
    {
        var open = _collapsed.Contains(group.Zone);
        var text = group.Hidden ? PosAppStrings.DesignModeListHidden(group.Rows.Count) : ZoneName(group.Zone) + " (" + PosAppStrings.DesignModeZoneCount(group.Rows.Count - group.Fit.Overflow.Count, group.Fit.Overflow.Count) + ")";
        var key = "zone:" + group.Zone;
        var button = Ux.Button((open ? "▸ " : "▾ ") + text, group.AutomationId, () => ToggleGroup(group.Zone, key), ButtonKind.Quiet, true);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.MinHeight = layout.RowHeight;
        button.Focusable = false;
        button.FontWeight = FontWeight.SemiBold;
        if (group.Fit.Warn) Ux.Res(button, TemplatedControl.ForegroundProperty, "Pos.Warning");
        AutomationProperties.SetName(button, text);
        AutomationProperties.SetItemStatus(button, open ? "collapsed" : "expanded");
        button.Margin = new Thickness(0, 6, 0, 2);
        return Focused(button, key);
    }

    /// <summary>
    /// row.Tail keys the automation ids, while focus and _rowsByKey use row.Id.
    /// </summary>
    private Control Row(PosDesignListRow row, PosDesignFitLayout layout)
    {
        var key = row.Tail;
        var name = _vs.Editor.NameOf(row.Id);
        var tap = layout.MinTargetDip;
        var narrow = layout.Mode == PosDesignLayoutMode.Narrow;
        // Glyph: a lock for a required shown row, otherwise checked or unchecked; the button is
        // disabled when the toggle is not enabled.
        var show = Ux.Button(
            row.Required && row.Shown ? "🔒" : row.Shown ? "☑" : "☐",
            "pos-dm-row-show-" + key, () => ToggleShown(row), ButtonKind.Quiet, row.Toggle.Enabled);
        AutomationProperties.SetName(show, row.Shown ? PosAppStrings.DesignModeActHide + ": " + name : PosAppStrings.DesignModeActShow + ": " + name);
        AutomationProperties.SetItemStatus(show, row.Shown ? "shown" : "hidden");
        // The tooltip shows the refusal reason translated by Names.Refuse, falling back to the raw
        // code, or the required hint when nothing is refused.
        ToolTip.SetTip(show, row.Toggle.Refuse == null ? (row.Required ? PosAppStrings.DesignModeFlagRequired : null) : _vs.Mode.Names.Refuse(row.Toggle.Refuse) ?? row.Toggle.Refuse);
        ToolTip.SetShowOnDisabled(show, true);
        Square(show, tap);
        var title = Ux.Text(name, "Garvora.Text.Body", null, false, narrow);
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.VerticalAlignment = VerticalAlignment.Center;
        title.Margin = new Thickness(8, 0, 8, 0);
        var flags = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        // Both overflow flags use the same automation id.
        if (row.Overflow) flags.Children.Add(Flag("⚠ " + PosAppStrings.DesignModeWarnOverflow, "pos-dm-flag-overflow-" + key, BannerTone.Warning));
        if (row.OverflowPad) flags.Children.Add(Flag("⚠ " + PosAppStrings.DesignModeWarnOverflowPad, "pos-dm-flag-overflow-" + key, BannerTone.Warning));
        if (row.SmallMm is { } small) flags.Children.Add(Flag("⚠ " + (row.Money ? PosAppStrings.DesignModeWarnSmallMoney(PosDesignViewState.Mm(small)) : PosAppStrings.DesignModeWarnSmall(PosDesignViewState.Mm(small))), "pos-dm-flag-small-" + key, BannerTone.Warning));
        if (row.Required && !narrow) flags.Children.Add(Flag("🔒 " + PosAppStrings.DesignModeFlagRequired, "pos-dm-flag-required-" + key, BannerTone.Info));
        // A tap or click on the name selects the element, as Tab does.
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Background = Brushes.Transparent, Children = { title } };
        text.Tapped += (_, _) => OpenActions(row.Id);
        if (flags.Children.Count > 0)
        {
            flags.Margin = new Thickness(8, 2, 8, 0);
            text.Children.Add(flags);
        }
        var move = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        if (row.Shown)
        {
            var up = StepButton("▲", PosAppStrings.DesignModeActUp, "pos-dm-row-up-" + key, row.Up, () => Apply(row.Up, row.Id), tap);
            var down = StepButton("▼", PosAppStrings.DesignModeActDown, "pos-dm-row-down-" + key, row.Down, () => Apply(row.Down, row.Id), tap);
            move.Children.Add(up);
            move.Children.Add(down);
        }
        // A compact "⇄" label is used in narrow mode or below 800 dip of list width; Fit then
        // gives it a square minimum width.
        var other = narrow || layout.ListWidth < 800;
        var more = Ux.Button(other ? "⇄" : PosAppStrings.DesignModeListOtherZone + (_moveOpen == row.Id ? " ▴" : " ▾"), "pos-dm-row-move-" + key, () => ToggleMove(row.Id), ButtonKind.Normal, row.CanMove);
        AutomationProperties.SetName(more, PosAppStrings.DesignModeListOtherZone + ": " + name);
        ToolTip.SetTip(more, row.MoveRefuse == null ? PosAppStrings.DesignModeListOtherZone : _vs.Mode.Names.Refuse(row.MoveRefuse) ?? row.MoveRefuse);
        ToolTip.SetShowOnDisabled(more, true);
        Fit(more, tap, other);
        move.Children.Add(more);
        if (row.Shown)
        {
            var open = Ux.Button("⋯", "pos-dm-row-more-" + key, () => OpenActions(row.Id), ButtonKind.Quiet, true);
            AutomationProperties.SetName(open, PosAppStrings.DesignModeMore + ": " + name);
            ToolTip.SetTip(open, PosAppStrings.DesignModeMore);
            Square(open, tap);
            move.Children.Add(open);
            var locate = Ux.Button("◎", "pos-dm-row-locate-" + key, () => _vs.Locate(row.Id), ButtonKind.Quiet, true);
            AutomationProperties.SetName(locate, PosAppStrings.DesignModeListLocate + ": " + name);
            ToolTip.SetTip(locate, PosAppStrings.DesignModeListLocate);
            Square(locate, tap);
            move.Children.Add(locate);
        }
        foreach (var child in move.Children) child.Margin = new Thickness(4, 0, 0, 0);
        var line = new DockPanel { MinHeight = layout.RowHeight, LastChildFill = true };
        DockPanel.SetDock(show, Dock.Left);
        line.Children.Add(show);
        // In narrow mode under 560 dip, the move buttons go on a second line under the name,
        // aligned right.
        if (narrow && layout.ListWidth < 560)
        {
            var two = new StackPanel();
            two.Children.Add(text);
            move.HorizontalAlignment = HorizontalAlignment.Right;
            move.Margin = new Thickness(0, 4, 0, 0);
            two.Children.Add(move);
            line.Children.Add(two);
        }
        else
        {
            // The show toggle docks left and the buttons dock right; the text, added last, fills
            // the middle because LastChildFill is set.
            DockPanel.SetDock(move, Dock.Right);
            line.Children.Add(move);
            line.Children.Add(text);
        }
        var inner = new Border { Child = line, Padding = new Thickness(4, 2, 4, 2), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1) };
        Ux.Res(inner, Border.BackgroundProperty, "Pos.BgPanel");
        // The selected row gets the accent brush and a 3-dip border; other rows use the divider
        // brush at 1 dip.
        Ux.Res(inner, Border.BorderBrushProperty, _vs.Mode.Session?.Selected == row.Id ? "Pos.Accent" : "Pos.Divider");
        if (_vs.Mode.Session?.Selected == row.Id) inner.BorderThickness = new Thickness(3);
        var wrap = new StackPanel { Children = { inner } };
        // The move menu sits inside the same wrapper as the row, so the focus ring surrounds both.
        if (_moveOpen == row.Id) wrap.Children.Add(MoveMenu(row, tap));
        // Hidden rows announce the size of the hidden group instead of a position within a zone.
        var a11y = row.Shown
            ? PosAppStrings.DesignModeA11yElement(name, ZoneName(row.Zone), row.Index, row.Count)
            : name + " — " + PosAppStrings.DesignModeListHidden(_groups.FirstOrDefault(g => g.Hidden)?.Rows.Count ?? 0);
        var control = Focused(wrap, row.Id);
        AutomationProperties.SetAutomationId(control, "pos-dm-row-" + key);
        AutomationProperties.SetName(control, a11y);
        // Space-joined status tokens with nulls dropped, e.g. "shown overflow required".
        AutomationProperties.SetItemStatus(control, string.Join(" ", new[] { row.Shown ? "shown" : "hidden", row.Overflow || row.OverflowPad ? "overflow" : null, row.SmallMm == null ? null : "small", row.Required ? "required" : null }.Where(x => x != null)));
        control.Margin = new Thickness(0, 2, 0, 2);
        return control;
    }

    /// <summary>
    /// Wraps the content in a grid and adds a dashed ring when the key has focus. The ring draws 3
    /// dip outside the content and ignores hit tests, so taps still reach the buttons. A later
    /// control with the same key replaces the earlier one in _rowsByKey.
    /// </summary>
    private Control Focused(Control content, string key)
    {
        var frame = new Grid { Children = { content } };
        if (_focusKey == key)
        {
            var ring = new Rectangle { StrokeThickness = 2, StrokeDashArray = [2, 2], RadiusX = 8, RadiusY = 8, IsHitTestVisible = false, Margin = new Thickness(-3) };
            Ux.Res(ring, Shape.StrokeProperty, "Pos.TextPrimary");
            frame.Children.Add(ring);
        }
        var host = new UserControl { Content = frame, Focusable = false, IsTabStop = false };
        _rowsByKey[key] = host;
        return host;
    }

    private static Border Flag(string text, string id, BannerTone tone)
    {
        var flag = Ux.Pill(text, tone, id);
        flag.Margin = new Thickness(0, 0, 6, 0);
        // Lets long warning text wrap instead of widening the row.
        if (flag.Child is TextBlock field) field.TextWrapping = TextWrapping.Wrap;
        return flag;
    }

    private static void Square(Button b, double min) { b.MinWidth = min; b.MinHeight = min; b.Padding = new Thickness(0); }

    /// <summary>
    /// A minimum width is set only for the compact label; otherwise the text sizes the button.
    /// </summary>
    private static void Fit(Button b, double min, bool narrow) { b.MinHeight = min; b.MinWidth = narrow ? min : 0; }

    /// <summary>
    /// The tooltip shows the refusal reason when there is one, otherwise the action name.
    /// </summary>
    private Button StepButton(string glyph, string name, string id, PosDesignStep step, Action act, double min)
    {
        var step_button = Ux.Button(glyph, id, act, ButtonKind.Quiet, step.Enabled);
        AutomationProperties.SetName(step_button, name);
        ToolTip.SetTip(step_button, step.Refuse is { } refuse ? _vs.Mode.Names.Refuse(refuse) ?? refuse : name);
        ToolTip.SetShowOnDisabled(step_button, true);
        Square(step_button, min);
        return step_button;
    }

    /// <summary>
    /// A button gets the thick highlight border when the count before it is added equals
    /// _moveFocus, which is that button's index.
    /// </summary>
    private Control MoveMenu(PosDesignListRow row, double min)
    {
        var items = new WrapPanel { Margin = new Thickness(40, 4, 0, 6) };
        foreach (var target in row.Moves)
        {
            var zone = ZoneName(target.Zone);
            var action = Ux.Button(zone, "pos-dm-move-to-" + PosDesignEditRules.Kebab(target.Zone), () => Move(row, target), ButtonKind.Normal, target.Step.Enabled);
            action.MinHeight = min;
            action.Margin = new Thickness(0, 0, 6, 6);
            if (!target.Step.Enabled && target.Step.Refuse is { } refuse) { ToolTip.SetTip(action, _vs.Mode.Names.Refuse(refuse) ?? refuse); ToolTip.SetShowOnDisabled(action, true); }
            if (_moveButtons.Count == _moveFocus) action.BorderThickness = new Thickness(3);
            _moveButtons.Add(action);
            items.Children.Add(action);
        }
        // Only the first distinct refusal among the disabled targets is shown, as a caption under
        // the buttons.
        var blocked = row.Moves.Where(m => !m.Step.Enabled && m.Step.Refuse != null).Select(m => _vs.Mode.Names.Refuse(m.Step.Refuse!) ?? m.Step.Refuse).Distinct().FirstOrDefault();
        if (blocked == null) return Ux.Group("pos-dm-move-menu", items, PosAppStrings.DesignModeActMove);
        var stack = new StackPanel();
        stack.Children.Add(items);
        var note = Ux.Caption(blocked);
        note.Margin = new Thickness(40, 0, 0, 6);
        stack.Children.Add(note);
        return Ux.Group("pos-dm-move-menu", stack, PosAppStrings.DesignModeActMove);
    }

    /// <summary>
    /// Does nothing when the step carries no op; focus is set before the editor call so the next
    /// Render keeps this row focused.
    /// </summary>
    private void Apply(PosDesignStep step, string id) { if (step.Op is { } op) { _focusKey = id; _vs.Editor.Apply(op, id); } }

    /// <summary>
    /// Without an op, a refusal is toasted and nothing changes. That check comes first, so a shown
    /// row without an op is not hidden here. A shown row with an op is hidden with Editor.Hide
    /// rather than the op.
    /// </summary>
    private void ToggleShown(PosDesignListRow row)
    {
        _focusKey = row.Id;
        if (row.Toggle.Op is not { } op) { if (row.Toggle.Refuse is { } refuse) _vs.Overlay.Toast(_vs.Mode.Names.Refuse(refuse) ?? refuse, false); return; }
        if (row.Shown) _vs.Editor.Hide(row.Id); else _vs.Editor.Apply(op, row.Id);
    }

    /// <summary>
    /// Opening a menu highlights its first target and closing resets the highlight to -1; it
    /// re-renders directly because the editor is not involved.
    /// </summary>
    private void ToggleMove(string id) { _focusKey = id; _moveOpen = _moveOpen == id ? null : id; _moveFocus = _moveOpen == null ? -1 : 0; Render(); }

    private void Move(PosDesignListRow row, PosDesignMoveTarget target)
    {
        _moveOpen = null;
        _moveFocus = -1;
        // A refused target is toasted and the list re-rendered, which closes the menu since
        // _moveOpen was already cleared.
        if (target.Step.Op is not { } op) { if (target.Step.Refuse is { } refuse) _vs.Overlay.Toast(_vs.Mode.Names.Refuse(refuse) ?? refuse, false); Render(); return; }
        _focusKey = row.Id;
        _vs.Editor.Apply(op, row.Id);
    }

    /// <summary>
    /// Only sets focus and asks the mode to select; this method does not render.
    /// </summary>
    private void OpenActions(string id) { _focusKey = id; _vs.Mode.Select(id); }

    /// <summary>
    /// Remove returns false when the zone was not collapsed, so the zone is then added: one call
    /// toggles the state.
    /// </summary>
    private void ToggleGroup(string zone, string key) { _focusKey = key; if (!_collapsed.Remove(zone)) _collapsed.Add(zone); Render(); }

    /// <summary>
    /// Expands every zone that contains the id before focusing it and re-rendering.
    /// </summary>
    internal void FocusKey(string id) { foreach (var group in _groups) if (group.Rows.Any(r => r.Id == id)) _collapsed.Remove(group.Zone); _focusKey = id; Render(); }

    /// <summary>
    /// Scrolling is posted at Background priority so the controls just created can be laid out
    /// before their positions are read. For a jump, the header is placed 4 dip below the top,
    /// clamped at 0.
    /// </summary>
    private void BringFocusIntoView()
    {
        if (_jumpTo is { } zoneKey && _rowsByKey.TryGetValue(zoneKey, out var zone)) { _jumpTo = null; Dispatcher.UIThread.Post(() => { if (zone.TranslatePoint(new Point(0, 0), _col) is { } p) _scroll.Offset = new Vector(_scroll.Offset.X, Math.Max(0, p.Y - 4)); }, DispatcherPriority.Background); return; }
        _jumpTo = null;
        if (_focusKey == null || !_rowsByKey.TryGetValue(_focusKey, out var el)) return;
        Dispatcher.UIThread.Post(() => el.BringIntoView(), DispatcherPriority.Background);
    }

    /// <summary>
    /// Returns true when the chord was consumed and false to leave it to the caller.
    /// </summary>
    internal bool TryKey(string chord)
    {
        if (chord == null) return false;
        // While a move menu is open, every chord is consumed, and the arrow keys and Tab cycle
        // through the targets.
        if (_moveOpen is { } open)
        {
            var owner = _groups.SelectMany(g => g.Rows).FirstOrDefault(r => r.Id == open);
            switch (chord)
            {
                case "ArrowDown" or "ArrowRight" or "Tab":
                    // Wraps around: with 3 buttons, forward from 2 gives (2+1)%3 = 0, and backward
                    // from 0 gives (0-1+3)%3 = 2.
                    _moveFocus = _moveButtons.Count == 0 ? -1 : (_moveFocus + 1) % _moveButtons.Count;
                    Render();
                    return true;
                case "ArrowLeft" or "Shift+Tab" or "ArrowUp":
                    _moveFocus = _moveButtons.Count == 0 ? -1 : (_moveFocus - 1 + _moveButtons.Count) % _moveButtons.Count;
                    Render();
                    return true;
                case "Enter" or "Space":
                    // The index is checked against owner.Moves, which _moveButtons mirrors one to
                    // one.
                    if (owner != null && _moveFocus >= 0 && _moveFocus < owner.Moves.Count) Move(owner, owner.Moves[_moveFocus]);
                    return true;
                case "Escape":
                    ToggleMove(open);
                    return true;
                default:
                    return true;
            }
        }
        var index = PosDesignListRules.IndexOf(_entries, _groups, _focusKey);
        var current = index < 0 ? (PosDesignListEntry?)null : _entries[index];
        switch (chord)
        {
            case "ArrowDown" or "Tab":
                Focus(PosDesignListRules.Step(_entries.Count, index, 1));
                return true;
            case "Shift+Tab" or "ArrowUp":
                Focus(PosDesignListRules.Step(_entries.Count, index, -1));
                return true;
            // On a row or a header, collapses that group and moves focus to its header.
            case "ArrowLeft":
                if (current is { } left)
                {
                    var zone = _groups[left.Group].Zone;
                    _collapsed.Add(zone);
                    _focusKey = "zone:" + zone;
                    Render();
                }
                return true;
            // Expands only when a header has focus; focus stays on the header.
            case "ArrowRight":
                if (current is { IsHeader: true } right)
                {
                    _collapsed.Remove(_groups[right.Group].Zone);
                    Render();
                }
                return true;
            // On a row, Space toggles its visibility; on a header, it toggles the collapse.
            case "Space":
                if (current is { Row: { } toggle }) ToggleShown(toggle);
                else if (current is { } header) ToggleGroup(_groups[header.Group].Zone, "zone:" + _groups[header.Group].Zone);
                return true;
            // Steps only shown rows; a disabled step is announced with a toast instead of applied.
            case "Alt+ArrowUp" or "Alt+ArrowLeft":
                if (current is { Row: { Shown: true } up }) StepOrSay(up.Up, up.Id);
                return true;
            case "Alt+ArrowDown" or "Alt+ArrowRight":
                if (current is { Row: { Shown: true } down }) StepOrSay(down.Down, down.Id);
                return true;
            // A header toggles its group and a hidden row is shown; Enter on a shown row is not
            // consumed.
            case "Enter":
                if (current is { IsHeader: true } head) { ToggleGroup(_groups[head.Group].Zone, "zone:" + _groups[head.Group].Zone); return true; }
                if (current is { Row: { Shown: false } show }) { ToggleShown(show); return true; }
                return false;
            // Consumed unless a shown row has focus, including when nothing has focus.
            case "Delete":
                return current is not { Row.Shown: true };
            default:
                return false;
        }
    }

    private void StepOrSay(PosDesignStep step, string id) { if (step.Enabled) Apply(step, id); else if (step.Refuse is { } refuse) _vs.Overlay.Toast(_vs.Mode.Names.Refuse(refuse) ?? refuse, false); }

    /// <summary>
    /// Out-of-range indexes are ignored; a shown row is also selected in the mode, and any other
    /// entry clears the selection.
    /// </summary>
    private void Focus(int index)
    {
        if (index < 0 || index >= _entries.Count) return;
        var entry = _entries[index];
        _focusKey = PosDesignListRules.Key(entry, _groups);
        var row = entry.Row;
        if (row is { Shown: true }) _vs.Mode.Select(row.Id, true);
        else if (_vs.Mode.Session?.Selected != null) _vs.Mode.Select(null);
        Render();
    }
}
