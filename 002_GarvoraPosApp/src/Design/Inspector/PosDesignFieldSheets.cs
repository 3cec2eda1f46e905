/*
 * Three design-mode sheets that each close themselves through the editor's shell and send their
 * change to the editor's Apply as a JSON op. The label sheet edits a button's shown name live: it
 * caps the text at 16, shows a count and a preview, and asks before throwing away an edit. The pad
 * sheet reads the current pad settings, or the defaults, and rebuilds all its pickers after every
 * change it applies. The assign sheet lists the commands the rules offer for one pad slot and
 * assigns the one tapped.
 */
using System;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Garvora.Pos.App.Design.Commands;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.App.Design.TextInput;
using Garvora.Pos.Catalog;
using Garvora.Pos.Design.Keyboard;
using Garvora.Pos.Design.Model;
using Garvora.UI.Theme;

namespace Garvora.Pos.App.Design.Inspector;

/// <summary>
/// Give a button action a shorter shown name of at most 16 characters,
/// with a preview of the button. A written name is not translated.
/// </summary>
public sealed class PosDesignLabelSheet : UserControl, IPosSheet
{
    private readonly PosDesignEditor _ed;
    private readonly string _id;
    private readonly TextBox _field;
    private readonly Button _preview;
    private readonly TextBlock _count = Ux.Caption("");
    /// <summary>
    /// Set when the text was cut at the cap; it stays set at exactly 16 and clears only once the
    /// count drops below 16.
    /// </summary>
    private bool _cut;

    private readonly string _defaultName;
    /// <summary>
    /// Trimmed so that Dirty ignores spaces added or removed at either end.
    /// </summary>
    private readonly string _initial;
    /// <summary>
    /// Warning panel with Discard and Stay; hidden until a close or back is tried with an unsaved
    /// change.
    /// </summary>
    private readonly Control _ask;

    public PosDesignLabelSheet(PosDesignEditor ed, string id, string defaultName, string? current,
        bool iconOnly)
    {
        _ed = ed;
        _id = id;
        _defaultName = defaultName;
        _initial = (current ?? "").Trim();
        _field = Ux.Input("pos-dm-label-field",
            PosAppStrings.DesignModeLabelField, current ?? "", false, false, 32);
        // Update may shorten the text, which raises TextChanged again and so runs Update a second
        // time on the cut text.
        _field.TextChanged += (_, _) => Update();
        PosDesignTextInput.Attach(_field, PosDesignFieldKind.ButtonName, ed.Shell.Session.Locale);
        AutomationProperties.SetAutomationId(_count, "pos-dm-label-count");

        // What the button will say in the till.
        _preview = new Button
        {
            Content = current ?? defaultName,
            IsHitTestVisible = false,
            Focusable = false,
            IsTabStop = false,
            Margin = new Thickness(0, 8, 0, 8),
        };
        _preview.Pos(Ux.RoleStyle(ButtonKind.Normal));
        _preview.HorizontalAlignment = HorizontalAlignment.Left;

        var discard = Ux.Button(PosAppStrings.DesignModeExitDiscard,
            "pos-dm-label-discard", () => ed.Shell.Close(this), ButtonKind.Normal, true);
        var stay = Ux.Button(PosAppStrings.DesignModeExitStay,
            "pos-dm-label-stay", () => Ask(false), ButtonKind.Normal, true);
        discard.Margin = new Thickness(0, 6, 6, 0);
        stay.Margin = new Thickness(0, 6, 0, 0);
        var askStack = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        askStack.Children.Add(Ux.Banner(PosAppStrings.DesignModeExitTitle, BannerTone.Warning));
        askStack.Children.Add(Ux.Row(discard, stay));
        _ask = Ux.Group("pos-dm-label-ask", askStack, PosAppStrings.DesignModeExitTitle);
        _ask.IsVisible = false;

        var col = new StackPanel();
        col.Children.Add(_ask);
        col.Children.Add(Ux.Labeled(PosAppStrings.DesignModeLabelField, _field));
        col.Children.Add(_count);
        col.Children.Add(_preview);
        col.Children.Add(Ux.Wide(Ux.Button(PosAppStrings.DesignModeLabelDefault,
            "pos-dm-label-clear", () => Done(null), ButtonKind.Normal, current != null), 8));
        col.Children.Add(Ux.Muted(PosAppStrings.DesignModeLabelNotTranslated));
        if (iconOnly)
            col.Children.Add(Ux.Muted(PosAppStrings.DesignModeLabelIconOnly));

        var done = Ux.Button(PosAppStrings.DesignModeLabelDone,
            "pos-dm-label-ok", () => Done(_field.Text), ButtonKind.Primary, true);
        var cancel = Ux.Button(PosAppStrings.DesignModeCancel,
            "pos-dm-label-cancel", () => ed.Shell.Close(this), ButtonKind.Normal, true);
        Content = PosSheet.Frame(PosAppStrings.DesignModeActLabel + " · " + defaultName, col,
            close: TryClose, id: "pos-dm-label-sheet",
            actions: PosSheet.Actions(cancel, done));
        // Fills the count and preview before the sheet is shown, and cuts a stored name already
        // longer than 16.
        Update();
        // Keyboard focus and select-all only without touch, posted at background priority after
        // Loaded so they run after work already queued.
        if (!ed.Shell.Window.AppTheme.Touch)
            Loaded += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                _field.Focus();
                _field.SelectAll();
            }, Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Compares trimmed text, so initial "Tea" against typed " Tea " is not dirty.
    /// </summary>
    private bool Dirty => (_field.Text ?? "").Trim() != _initial;

    private void Ask(bool show) => _ask.IsVisible = show;

    private void TryClose()
    {
        if (Dirty) { Ask(true); return; }
        _ed.Shell.Close(this);
    }

    /// <summary>
    /// Returns true when this sheet handled back: the first back hides an open warning, otherwise
    /// an unsaved edit shows it; false lets the caller go back.
    /// </summary>
    public bool OnBack()
    {
        if (_ask.IsVisible) { Ask(false); return true; }
        if (!Dirty) return false;
        Ask(true);
        return true;
    }

    /// <summary>Layout mode asks before throwing this away.</summary>
    public bool CanDismiss
    {
        // Reading this has a side effect: when dirty it shows the warning and refuses.
        get
        {
            if (!Dirty) return true;
            Ask(true);
            return false;
        }
    }

    /// <summary>
    /// Worked case: 17 counted characters makes n 17, so the text is set to its first 16 code
    /// points, the caret moves to the end and this returns; the Text change reruns Update with n
    /// 16, which keeps _cut and shows the scissors in bold.
    /// </summary>
    private void Update()
    {
        var t = _field.Text ?? "";
        var n = PosDesignEditRules.LabelLength(t);
        if (n > 16)
        {
            _cut = true;
            _field.Text = PosDesignJson.TakeCodePoints(t, 16);
            _field.CaretIndex = _field.Text?.Length ?? 0;
            return;
        }
        if (n < 16) _cut = false;
        _count.Text = (_cut ? "✂ " : "") + PosAppStrings.DesignModeLabelCount(n);
        _count.FontWeight = _cut ? Avalonia.Media.FontWeight.Bold : Avalonia.Media.FontWeight.Normal;
        AutomationProperties.SetItemStatus(_count, _cut ? "cut" : "");
        // A blank field previews the default name, matching what the till shows with no custom
        // label.
        _preview.Content = string.IsNullOrWhiteSpace(t) ? _defaultName : t.Trim();
    }

    private void Done(string? text)
    {
        // The sheet closes before the op is applied, so Apply runs with this sheet already gone.
        _ed.Shell.Close(this);
        _ed.Apply(PosDesignEditRules.LabelOp(_id, text), _id);
    }

    /// <summary>
    /// Enter commits whatever is typed, even if nothing changed.
    /// </summary>
    public bool OnEnter()
    {
        Done(_field.Text);
        return true;
    }
}

/// <summary>
/// Where the function pad sits, how many columns and rows it has and how
/// big its buttons are. Each place is shown with a small picture of the till.
/// </summary>
public sealed class PosDesignPadSheet : UserControl, IPosSheet
{
    private readonly PosDesignEditor _ed;
    private readonly StackPanel _col = new();

    public PosDesignPadSheet(PosDesignEditor ed)
    {
        _ed = ed;
        Content = PosSheet.Frame(PosAppStrings.DesignModePadTitle, _col,
            close: () => ed.Shell.Close(this), id: "pos-dm-pad");
        Render();
    }

    /// <summary>
    /// Falls back to the default pad when there are no rules or the design has no pad yet.
    /// </summary>
    private JsonObject Pad() => _ed.Rules?.Design.Pad?.Pad ?? PosDesignLayout.DefaultPad();

    private void Set(string key, JsonNode value)
    {
        // Each change sends one key in a setPad op, and Render then rebuilds from Pad() so the
        // chips show the state after the change.
        _ed.Apply(new JsonObject { ["op"] = "setPad", [key] = value }, null);
        Render();
    }

    private void Render()
    {
        _col.Children.Clear();
        var p = Pad();
        // Missing keys read as these defaults, so a partial pad object still marks one chip in
        // each group.
        var slot = PosDesignJson.Str(p["slot"]) ?? "aboveTicketDock";
        var cols = PosDesignJson.Int(p["cols"]) ?? 3;
        var rows = PosDesignJson.Int(p["rows"]) ?? 2;
        var size = PosDesignJson.Str(p["buttonSize"]) ?? "lg";
        var locale = _ed.Shell.Session.Locale;

        // --- where ---
        _col.Children.Add(Ux.Section(PosAppStrings.DesignModePadSlot));
        var slots = new StackPanel { Margin = new Thickness(0, 4, 0, 8) };
        foreach (var s in PosFunctionPad.Slots)
        {
            // Copied per loop pass so each chip's action keeps its own slot.
            var pick = s;
            var text = PosDesignPadSlotWords.Name(s, locale);
            var label = Ux.Text(text, "Garvora.Text.Body", null, false, true);
            label.TextAlignment = Avalonia.Media.TextAlignment.Left;
            label.VerticalAlignment = VerticalAlignment.Center;
            label.Margin = new Thickness(10, 0, 0, 0);
            var dock = new DockPanel();
            var plan = SlotPicture(s);
            DockPanel.SetDock(plan, Dock.Left);
            dock.Children.Add(plan);
            dock.Children.Add(label);
            // The chip for the stored slot is shown selected; tapping any chip sets that slot.
            var row = Ux.Chip(dock, text, s == slot, "pos-dm-pad-slot-" + s,
                () => Set("slot", pick));
            row.Margin = new Thickness(0, 0, 0, 4);
            row.HorizontalAlignment = HorizontalAlignment.Stretch;
            row.HorizontalContentAlignment = HorizontalAlignment.Left;
            slots.Children.Add(row);
        }
        _col.Children.Add(slots);

        // --- how big ---
        _col.Children.Add(Numbers(PosAppStrings.DesignModePadCols, cols,
            2, 6, "pos-dm-pad-cols",
            n => Set("cols", n)));
        _col.Children.Add(Numbers(PosAppStrings.DesignModePadRows, rows,
            1, 3, "pos-dm-pad-rows",
            n => Set("rows", n)));

        // --- button size ---
        _col.Children.Add(Ux.Section(PosAppStrings.DesignModePadButtonSize));
        var sizes = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        foreach (var (code, words) in new (string, string)[]
        {
            ("md", PosAppStrings.DesignModeSizeMd),
            ("lg", PosAppStrings.DesignModeSizeLg),
        })
        {
            var pick = code;
            sizes.Children.Add(Ux.Chip(words, code == size, "pos-dm-pad-btnsize-" + code,
                () => Set("buttonSize", pick)));
        }
        _col.Children.Add(sizes);
    }

    /// <summary>
    /// A small picture of the till built from plain shapes, with the place
    /// this slot puts the pad picked out in the accent colour.
    /// </summary>
    private static Control SlotPicture(string slot)
    {
        // Left block 27 wide and right strip at x 31, 12 wide; the slot decides where a 5-high
        // accent bar goes. For "aboveCatalog": accent at y 1, grey bar at y 8, faint area from y
        // 13 to 29, and the right faint block runs 21 high. For any slot other than the two tested
        // here, the left starts with the grey bar, and the right block is 14 high with the accent
        // at y 17.
        var canvas = new Canvas { Width = 44, Height = 30, VerticalAlignment = VerticalAlignment.Center };
        const double sw = 27, sx = 1, top2 = 29, fixedY = 24, respY = 17;
        bool above = slot == "aboveCatalog";
        bool betweenTicketAndMode = slot == "belowCategories";
        double y = sx;
        if (above) { Try(sx, y, sw, 5, "Pos.Accent"); y += 7; }
        Try(sx, y, sw, 3, "Pos.TextSecondary", 0.55); y += 5;
        if (betweenTicketAndMode) { Try(sx, y, sw, 5, "Pos.Accent"); y += 7; }
        // Height top2 - y stretches this block down to y 29 whatever was stacked above it.
        Try(sx, y, sw, top2 - y, "Pos.TextSecondary", 0.22);

        bool appendRight = !above && !betweenTicketAndMode;
        Try(31, sx, 12, appendRight ? 14 : 21, "Pos.TextSecondary", 0.22);
        if (appendRight) Try(31, respY, 12, 5, "Pos.Accent");
        // This bar sits at y 24 in every picture.
        Try(31, fixedY, 12, 5, "Pos.TextSecondary", 0.55);
        return canvas;

        // Adds one rounded rectangle at the given place, its colour taken from the theme resource
        // named by brush.
        void Try(double x, double cy, double w, double h, string brush, double opacity = 1)
        {
            var r = new Border { Width = w, Height = h, CornerRadius = new CornerRadius(1), Opacity = opacity };
            Ux.Res(r, Border.BackgroundProperty, brush);
            r.SetValue(Canvas.LeftProperty, x);
            r.SetValue(Canvas.TopProperty, cy);
            canvas.Children.Add(r);
        }
    }

    /// <summary>
    /// A section with a minus and a plus button around one chip for each
    /// allowed number, so a number is picked rather than typed.
    /// </summary>
    private static Control Numbers(string label, int value, int min, int max,
        string id, Action<int> set)
    {
        // Minus and plus step by one and are disabled at min and max, so they never send a value
        // out of range.
        var less = Ux.Button("−", id + "-minus", () => set(value - 1), ButtonKind.Normal, value > min);
        var more = Ux.Button("+", id + "-plus", () => set(value + 1), ButtonKind.Normal, value < max);
        AutomationProperties.SetName(less, label + " −");
        AutomationProperties.SetName(more, label + " +");
        Ux.Res(less, Layoutable.MinWidthProperty, "Pos.Size.Target");
        Ux.Res(more, Layoutable.MinWidthProperty, "Pos.Size.Target");
        less.Margin = more.Margin = new Thickness(0, 0, 4, 4);
        var top = new WrapPanel { Margin = new Thickness(0, 4, 0, 8) };
        top.Children.Add(less);
        for (var n = min; n <= max; n++)
        {
            var pick = n;
            var text = n.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Tapping the chip already selected sends nothing, which avoids a needless op and
            // rebuild.
            var chip = Ux.Chip(text, n == value, id + "-" + text, () => { if (pick != value) set(pick); });
            // Keeps single digits at a usable tap width.
            chip.MinWidth = 44;
            chip.Margin = new Thickness(0, 0, 4, 4);
            AutomationProperties.SetName(chip, label + " " + text);
            top.Children.Add(chip);
        }
        top.Children.Add(more);
        var col = new StackPanel();
        col.Children.Add(Ux.Section(label));
        col.Children.Add(top);
        return col;
    }
}

/// <summary>
/// Picks the command that goes on a function pad slot.
/// </summary>
public sealed class PosDesignAssignSheet : UserControl, IPosSheet
{
    public PosDesignAssignSheet(PosDesignEditor ed, int slot)
    {
        var col = new StackPanel();
        // With no rules the list is empty and the muted empty message is shown.
        foreach (var cmd in ed.Rules?.PadCandidates() ?? System.Array.Empty<string>())
        {
            var pick = cmd;
            var name = ed.NameOf(cmd);
            var b = Ux.Button(name, "pos-dm-lib-item-" + PosDesignEditRules.Kebab(cmd),
                () => { ed.Shell.Close(this); ed.Apply(PosDesignOp.PadAssign(pick, slot), pick, true); },
                ButtonKind.Normal, true);
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            col.Children.Add(Ux.Wide(b, 6));
        }
        if (col.Children.Count == 0) col.Children.Add(Ux.Muted(PosAppStrings.DesignModeLibEmpty));
        Content = PosSheet.Frame(PosAppStrings.DesignModePadAssign, col,
            close: () => ed.Shell.Close(this), id: "pos-dm-lib");
    }
}
