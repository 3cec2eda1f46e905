/*
 * Builds the floating action panel for one selected design element from a PosDesignActions
 * description and a View of popover state, wiring each button to PosDesignEditor calls. The
 * constructor stacks rows of buttons (navigation and move, size and appearance, placement and
 * extras), then optional warning badges and a banner listing distinct refusal reasons. Each button
 * passes through Act, which disables it from its step and attaches the refusal text as tooltip and
 * help text. Act also appends the button to _buttons, which the Buttons property returns, rotated
 * so that focus can start at the current size. When the panel attaches to a host, the scroll
 * viewer's height is capped to fit inside that host.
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
using Avalonia.Layout;
using Garvora.Pos.App.Design.Blocks;
using Garvora.Pos.App.Design.Commands;
using Garvora.Pos.App.Design.Library;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Design.Model;
using Garvora.Pos.Design.Texts;

namespace Garvora.Pos.App.Design.Inspector;

/// <summary>
/// Action panel for the selected design element. Disabled actions carry their refusal as
/// Tooltip + AutomationProperties.HelpText.
/// </summary>
public sealed partial class PosDesignActionPanel : Border
{
    /// <summary>
    /// Set by SizeRow to the current size button when the size row is open; null otherwise, which
    /// leaves the focus order unrotated.
    /// </summary>
    private Button? _focusFirst;
    /// <summary>
    /// Buttons in creation order, filled by Track; the close button is added last, after every
    /// other row.
    /// </summary>
    private readonly List<Button> _buttons = new();
    /// <summary>
    /// Display names of the zone and element, used by Act to fill the refusal text for disabled
    /// buttons.
    /// </summary>
    private readonly string _where;
    private readonly string _name;

    public PosDesignActionPanel(PosDesignActions a, string name, View v, PosDesignEditor ed)
    {
        var names = ed.Names;
        var zoneName = names.ZoneName(a.Zone) ?? a.Zone;
        _where = zoneName;
        _name = name;

        var root = new StackPanel { MaxWidth = 560 };

        // Header: name·where·index close
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        Button close = Ux.Button("✕", "pos-dm-act-close", ed.Deselect, ButtonKind.Quiet);
        AutomationProperties.SetName(close, PosAppStrings.DesignModeActClose);
        ToolTip.SetTip(close, PosAppStrings.DesignModeActClose);
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        // The title reads name, zone and position, for example "Pay · Function pad · 3/8" when
        // Index is 3 and Count is 8; invariant culture keeps the digits the same in every UI
        // language.
        TextBlock title = Ux.Text(name + " · " + zoneName + " · " + a.Index.ToString(CultureInfo.InvariantCulture) + "/" + a.Count.ToString(CultureInfo.InvariantCulture),
            "Garvora.Text.Body", null, true, true);
        title.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(title, "pos-dm-act-name");
        AutomationProperties.SetName(title, PosAppStrings.DesignModeA11yElement(name, zoneName, a.Index, a.Count));
        header.Children.Add(title);
        root.Children.Add(header);

        // Prev / Next / Move ▾
        Button prev = Act(a.Vertical ? "▲ " + PosAppStrings.DesignModeActUp : "◀ " + PosAppStrings.DesignModeActPrev,
            "pos-dm-act-prev", a.Prev, names, () => ed.Apply(a.Prev.Op, a.Id));
        // Vertical elements get up and down arrows with Up/Down text; other elements get left and
        // right arrows with Prev/Next text.
        Button next = Act(a.Vertical ? "▼ " + PosAppStrings.DesignModeActDown : "▶ " + PosAppStrings.DesignModeActNext,
            "pos-dm-act-next", a.Next, names, () => ed.Apply(a.Next.Op, a.Id));
        // Move is enabled when any target is; otherwise it carries the first target refusal.
        bool anyMove = a.Moves.Any(m => m.Step.Enabled || m.PadFull);
        // The arrow shows whether the move menu is open. When no target is usable, the first
        // non-null refusal among the targets explains the disabled button.
        Button move = Act(PosAppStrings.DesignModeActMove + (v.MoveOpen ? " ▴" : " ▾"), "pos-dm-act-move",
            anyMove ? new PosDesignStep(new JsonObject(), null) : new PosDesignStep(null, a.Moves.Select(m => m.Step.Refuse).FirstOrDefault(r => r is not null)),
            names, ed.ToggleMove);
        root.Children.Add(WrapOf(prev, next, move));
        if (v.MoveOpen)
        {
            root.Children.Add(MoveMenu(a, v, ed, names));
        }

        // Size row: Size is enabled when any size is available; otherwise it carries the size refusal.
        bool anySizeOk = a.Sizes.Any(s => s.Step.Enabled);
        // With no usable size, the button takes a.SizeRefuse as its disabled reason instead of any
        // single size's refusal.
        PosDesignStep sizeAct = anySizeOk ? new PosDesignStep(new JsonObject(), null) : new PosDesignStep(null, a.SizeRefuse);
        // The open or closed arrow only appears when some size is usable, because a disabled Size
        // button cannot toggle anything.
        Button sz = Act(PosAppStrings.DesignModeActSize + (anySizeOk ? v.SizeOpen ? " ▴" : " ▾" : ""), "pos-dm-act-size",
            sizeAct, names, ed.ToggleSize);
        var icon = Act(PosAppStrings.DesignModeActIcon, "pos-dm-act-icon", a.Icon, names, () => ed.OpenIcon(a.Id));
        var label = Act(PosAppStrings.DesignModeActLabel, "pos-dm-act-label", a.Label, names, () => ed.OpenLabel(a.Id));
        var hide = Act(PosAppStrings.DesignModeActHide, "pos-dm-act-hide", a.Hide, names, () => ed.Hide(a.Id));
        root.Children.Add(WrapOf(sz, icon, label, hide));
        // The size row is shown when some size is usable, and also when it was left open, so that
        // each size's refusal stays visible.
        if (anySizeOk || v.SizeOpen)
        {
            root.Children.Add(SizeRow(a, v, ed, names));
        }

        // Choice style row when the element has one.
        if (ChoiceRows(a, ed, Track) is { } styleRow)
        {
            root.Children.Add(styleRow);
        }

        // Row 4: place / restore / span / props / add-subject
        var place = Act(PosAppStrings.DesignModeActPlace, "pos-dm-act-place",
            a.CanPlace ? new PosDesignStep(new JsonObject(), null) : PosDesignStep.None, names, () => ed.StartPlacing(a.Id));
        var restore = Act(PosAppStrings.DesignModeActRestore, "pos-dm-act-restore", a.Restore, names, () => ed.Apply(a.Restore.Op, a.Id));
        var row4 = new List<Control> { place, restore };
        if (a.Span is { } span)
        {
            // PadSpan2 decides whether the label reads "· 2" or "· 1"; without rules the label
            // falls back to "· 1".
            bool pad2 = ed.Rules?.Design.PadSpan2(a.Id) ?? false;
            row4.Add(Act(PosAppStrings.DesignModeActSpan + (pad2 ? " · 2" : " · 1"), "pos-dm-act-span", span, names, () => ed.Apply(span.Op, a.Id)));
        }
        // Only elements in the function pad zone get the pad properties button, and it is always
        // enabled.
        if (a.Zone == "functionPad")
        {
            row4.Add(Act(PosAppStrings.DesignModeActProps, "pos-dm-act-props", new PosDesignStep(new JsonObject(), null), names, ed.OpenPad));
        }
        foreach (var blockKind in PosDesignBlockRules.PropsOf(a.Id))
        {
            var subject = blockKind;
            row4.Add(Act(PosDesignBlockSheets.ActText(subject, PosDesignBlockSheets.Strings(ed)), PosDesignBlockRules.ActId(subject),
                new PosDesignStep(new JsonObject(), null), names, () => PosDesignBlockSheets.Open(ed, subject)));
        }
        if (a.Id == "categoryStrip")
        {
            row4.Add(Act(PosAppStrings.DesignModeCoEntry + "…", "pos-dm-act-catorder",
                new PosDesignStep(new JsonObject(), null), names, () => PosDesignCategoryOrderSheet.Open(ed)));
        }
        if (a.Remove is { } remove)
        {
            // The edit button is refused with "notSupported" when no library is available for this
            // editor.
            var lib = PosDesignLibrary.Of(ed);
            row4.Add(Act(PosAppStrings.DesignModeActEditButton, "pos-dm-act-edit-button",
                lib is null ? new PosDesignStep(null, "notSupported") : new PosDesignStep(new JsonObject(), null), names,
                () => lib?.EditButton(a.Id)));
            row4.Add(Act(PosAppStrings.DesignModeActRemoveButton, "pos-dm-act-remove-button", remove, names,
                () =>
                {
                    // Without a library, removal is applied directly as an editor operation; with
                    // one, the library is asked to handle the removal.
                    if (lib is null) { ed.Apply(remove.Op, a.Id); }
                    else { lib.AskRemove(a.Id); }
                }));
        }
        root.Children.Add(WrapOf(row4.ToArray()));

        // Badges row
        if (v.Overflow is { } ov)
        {
            // Badge ids combine the flag kind with the kebab form of the element id, so each badge
            // is unique per element.
            root.Children.Add(Flag(ov, "pos-dm-flag-overflow-" + PosDesignEditRules.Kebab(a.Id)));
        }
        if (v.Small is { } sm)
        {
            root.Children.Add(Flag(sm, "pos-dm-flag-small-" + PosDesignEditRules.Kebab(a.Id)));
        }
        if (a.Required)
        {
            root.Children.Add(Flag("🔒 " + PosAppStrings.DesignModeFlagRequired,
                "pos-dm-flag-required-" + PosDesignEditRules.Kebab(a.Id)));
        }

        // Why (wrapping info only — not attached buttons)
        var why = a.Reasons().Select(r => names.Refuse(r, zoneName, name)).Where(t => t is not null).Distinct().ToList();
        if (why.Count > 0)
        {
            var w = Ux.Banner(string.Join("\n", why), BannerTone.Info, "pos-dm-act-why");
            w.Margin = new Thickness(0, 6, 0, 0);
            root.Children.Add(w);
        }

        // Close is tracked only here, so it comes last in the focus order even though it sits
        // first on screen.
        Track(close);
        var scroll = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false };
        // The cap is computed when the panel attaches, because the host's bounds are not known at
        // construction. If the host has no height yet, no cap is set. Example: host height 500,
        // padding 8 and 10, borders 1 and 1 gives 500 - 12 - 8 - 10 - 1 - 1 = 468, never less than
        // 120.
        AttachedToVisualTree += (_, _) =>
        {
            if (Parent is Control host && host.Bounds.Height > 0)
            {
                scroll.MaxHeight = Math.Max(120, host.Bounds.Height - 12 - Padding.Top - Padding.Bottom
                    - BorderThickness.Top - BorderThickness.Bottom);
            }
        };
        Child = scroll;
        Padding = new Thickness(10, 8, 10, 10);
        CornerRadius = new CornerRadius(12);
        BorderThickness = new Thickness(1);
        Ux.Res(this, BackgroundProperty, "Pos.BgPanel");
        Ux.Res(this, BorderBrushProperty, "Pos.Accent");
        BoxShadow = Avalonia.Media.BoxShadows.Parse("0 2 14 0 #40000000");
        // Panel-level a11y.
        AutomationProperties.SetAutomationId(this, "pos-dm-actions");
        AutomationProperties.SetName(this, PosAppStrings.DesignModeA11yElement(name, zoneName, a.Index, a.Count));
    }

    /// <summary>
    /// Focus order of the panel's buttons; starts at the current size when the size row is open.
    /// </summary>
    public IReadOnlyList<Button> Buttons
    {
        get
        {
            // Rotates the list so that the current size comes first. An index of 0 or less (not
            // found, or already first) returns the list as it is. Example: five buttons with the
            // focus button at index 3 give the order 3, 4, 0, 1, 2.
            int f = _focusFirst is null ? -1 : _buttons.IndexOf(_focusFirst);
            if (f <= 0)
            {
                return _buttons;
            }
            var order = new List<Button>();
            order.AddRange(_buttons.Skip(f));
            order.AddRange(_buttons.Take(f));
            return order;
        }
    }

    /// <summary>
    /// Appends a button to the focus list and returns it, so creation calls can be wrapped in
    /// place.
    /// </summary>
    private T Track<T>(T b) where T : Button
    {
        _buttons.Add(b);
        return b;
    }

    private Button Act(string text, string id, PosDesignStep step, PosDesignModeNamesTexts names, Action run,
        ButtonKind kind = ButtonKind.Normal)
    {
        // The button is enabled exactly when the step is. The tooltip is only set when the step is
        // disabled, has a refusal, and names.Refuse yields text for it.
        var b = Ux.Button(text, id, run, kind, step.Enabled);
        b.Margin = new Thickness(0, 0, 6, 6);
        if (!step.Enabled && step.Refuse is { } r && names.Refuse(r, _where, _name) is { } tip)
        {
            ToolTip.SetTip(b, tip);
            // Without this, a disabled button would never show the tooltip that explains why it is
            // disabled.
            ToolTip.SetShowOnDisabled(b, true);
            AutomationProperties.SetHelpText(b, tip);
        }
        return Track(b);
    }

    private static WrapPanel WrapOf(params Control[] items)
    {
        var w = new WrapPanel();
        foreach (var c in items)
        {
            w.Children.Add(c);
        }
        return w;
    }

    private static Control Flag(string text, string id)
    {
        var b = Ux.Pill(text, BannerTone.Warning, id);
        b.Margin = new Thickness(0, 4, 0, 0);
        b.HorizontalAlignment = HorizontalAlignment.Left;
        return b;
    }

    /// <summary>
    /// Lists one entry per move target, labelled with the target zone's display name.
    /// </summary>
    private Control MoveMenu(PosDesignActions a, View v, PosDesignEditor ed, PosDesignModeNamesTexts names)
    {
        var stack = new StackPanel { Margin = new Thickness(12, 0, 0, 6) };
        foreach (var m in a.Moves)
        {
            var name = names.ZoneName(m.Zone) ?? m.Zone;
            var step = m.Step;
            // A target whose pad is full gets an enabled button that toggles the slot-swap list
            // instead of applying the move.
            var moveMenuBtn = Act("→ " + name, "pos-dm-move-to-" + PosDesignEditRules.Kebab(m.Zone),
                m.PadFull ? new PosDesignStep(new JsonObject(), null) : step, names,
                m.PadFull ? ed.TogglePadSwap : () => ed.Apply(step.Op, a.Id));
            moveMenuBtn.HorizontalContentAlignment = HorizontalAlignment.Left;
            stack.Children.Add(moveMenuBtn);
            // Refusal text is rendered with the target zone's name and checks m.Step rather than
            // the substituted step, so a refused full-pad target still shows its caption.
            if (!step.Enabled && step.Refuse is { } rr && names.Refuse(rr, name, _name) is { } routTip)
            {
                var caption = Ux.Caption(routTip);
                caption.Margin = new Thickness(8, -4, 0, 6);
                stack.Children.Add(caption);
            }
            if (m.PadFull && v.PadSwapOpen && ed.Rules is { } rp)
            {
                // Full pad: one button per slot to swap with.
                var slots = new WrapPanel { Margin = new Thickness(12, 0, 0, 6) };
                foreach (var slot in rp.PadSwaps(a.Id))
                {
                    // Looks up the function pad item in the slot to label the button with that
                    // item's name. The label number is 1-based: index 0 reads "1 · name".
                    var fid = rp.Order("functionPad")[slot.Index];
                    var slotOp = slot.Op;
                    slots.Children.Add(Act((slot.Index + 1).ToString(CultureInfo.InvariantCulture) + " · " + ed.NameOf(fid),
                        "pos-dm-slot-" + slot.Tail, new PosDesignStep(slotOp, null), names, () => ed.Apply(slotOp, a.Id)));
                }
                stack.Children.Add(slots);
            }
        }
        return Ux.Group("pos-dm-move-menu", stack, PosAppStrings.DesignModeActMove);
    }

    private Control SizeRow(PosDesignActions a, View v, PosDesignEditor ed, PosDesignModeNamesTexts names)
    {
        var row = new WrapPanel();
        foreach (var s in a.Sizes)
        {
            // Any size key other than icon, sm or lg falls back to the medium label.
            var labelText = s.Size switch
            {
                "icon" => PosAppStrings.DesignModeSizeIcon,
                "sm" => PosAppStrings.DesignModeSizeSm,
                "lg" => PosAppStrings.DesignModeSizeLg,
                _ => PosAppStrings.DesignModeSizeMd,
            };
            // A size missing from SizeMm gives null, which drops the millimetre text from the
            // label, tooltip and accessible name.
            var mm = v.SizeMm.GetValueOrDefault(s.Size);
            // The current size is given an enabled step so that it stays focusable. Its click does
            // nothing, because applying the size already in use is skipped.
            var step = s.Current ? new PosDesignStep(new JsonObject(), null) : s.Step;
            var current = s.Current;
            var b = Act((current ? "✓ " : "") + labelText + (v.SizeOpen && mm is not null ? "\n" + mm : ""),
                "pos-dm-size-" + s.Size, step, names, () => { if (!current) ed.Apply(step.Op, a.Id); },
                current ? ButtonKind.Chip : ButtonKind.Normal);
            // The millimetre tooltip is only added when Act has not already set a refusal tooltip.
            if (mm is not null && ToolTip.GetTip(b) is null)
            {
                ToolTip.SetTip(b, labelText + " · " + mm);
            }
            AutomationProperties.SetName(b, mm is null ? labelText : labelText + ", " + mm);
            if (current)
            {
                AutomationProperties.SetItemStatus(b, "current");
                // With the size row open, focus starts at the current size.
                if (v.SizeOpen)
                {
                    _focusFirst = b;
                }
            }
            row.Children.Add(b);
        }
        return row;
    }

    /// <summary>
    /// View-model helpers: panel scratch state for sizes/move popovers.
    /// </summary>
    public sealed record View(bool SizeOpen, bool MoveOpen, bool PadSwapOpen, IReadOnlyDictionary<string, string> SizeMm, string? Small, string? Overflow);
}
