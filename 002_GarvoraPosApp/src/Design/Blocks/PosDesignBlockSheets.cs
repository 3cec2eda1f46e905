/*
 * Builds the design-mode block settings sheets, including the catalog sheet. Open picks a sheet by
 * kind and docks it on the shell's right side, 440 wide. Each chip, toggle or reset button sends
 * its op through Step to the design's Apply, so a sheet keeps no choice state of its own. Live
 * re-renders an attached sheet on every design change and puts focus back where it was. The
 * catalog sheet records the session's step count when it is built, so its footer enables Undo only
 * for steps recorded after that.
 */
namespace Garvora.Pos.App.Design.Blocks;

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
using Garvora.Pos.App.Design.Commands;
using Garvora.Pos.App.Design.Fit;
using Garvora.Pos.App.Design.ListMode;
using Garvora.Pos.App.Screens;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Design.Session;
using System.Linq;
using System.Text.Json.Nodes;

/// <summary>The design-mode block settings sheets. Every choice is one op applied through the editor's
/// single stepper. Strings come through PosDesignBlockStrings.</summary>
public static class PosDesignBlockSheets
{
    /// <summary>
    /// Resolved from the session locale on every call, so each render picks up the current locale.
    /// </summary>
    internal static PosDesignBlockStrings Strings(PosDesignEditor ed) => PosDesignBlockStrings.For(ed.Shell.Session.Locale);

    /// <summary>
    /// Every kind other than Catalog and ListView gets the screen text.
    /// </summary>
    public static string ActText(PosDesignSheetKind k, PosDesignBlockStrings st) => k switch
    {
        PosDesignSheetKind.Catalog => st.ActCatalog,
        PosDesignSheetKind.ListView => st.ActList,
        _ => st.ActScreen,
    };

    public static void Open(PosDesignEditor ed, PosDesignSheetKind k)
    {
        // The list-view sheet is always opened for "ticketLines". Every other kind falls back to
        // the geometry sheet.
        UserControl sheet = k switch
        {
            PosDesignSheetKind.Catalog => new PosDesignCatalogSheet(ed),
            PosDesignSheetKind.ListView => new PosDesignListViewSheet(ed, "ticketLines"),
            _ => new PosDesignGeometrySheet(ed),
        };
        // The sheet id is the lowercased kind name, e.g. Catalog gives "design-catalog".
        ed.Shell.Open(sheet, "design-" + k.ToString().ToLowerInvariant(), SheetPlacement.Right, 440);
    }

    /// <summary>Minimum touch-target size: the fitted layout's own minimum when it declares one, otherwise
    /// the theme's target size.</summary>
    internal static void Target(Control c, PosDesignEditor ed)
    {
        // The layout comes from the current design view state and may be absent.
        PosDesignViewState? view = PosDesignViewState.For(ed.Shell.Design);
        // A declared minimum sets both height and width, e.g. MinTargetDip 48 gives a 48 by 48
        // target, and the theme resource is skipped.
        if (view?.Layout is { MinTargetDip: > 0 } layout) { c.MinHeight = view.Layout.MinTargetDip; c.MinWidth = view.Layout.MinTargetDip; return; }
        // Otherwise both minimums are bound to the theme's target-size resource.
        c.Res(Layoutable.MinHeightProperty, "Pos.Size.Target");
        c.Res(Layoutable.MinWidthProperty, "Pos.Size.Target");
    }

    // ---- shared bits -------------------------------------------------------------------
    internal static WrapPanel Choices(PosDesignEditor ed, IEnumerable<PosDesignChoice> choices, string idPrefix,
                                      Func<string, string> label, string toast)
    {
        var panel = new WrapPanel { Margin = new Thickness(0, 2, 0, 8) };
        foreach (PosDesignChoice ch in choices)
        {
            // Captured per chip so each chip applies its own choice's op.
            JsonObject? op = ch.Op;
            // The automation id is the prefix plus the choice tail, e.g. "pos-dm-catalog-view-"
            // plus the tail. The label callback turns that same tail into display text.
            var chip = Ux.Chip(label(ch.Tail), ch.Current, idPrefix + ch.Tail, () => Step(ed, op, toast));
            chip.Margin = new Thickness(0, 0, 6, 6);
            Target(chip, ed);
            // Marks the current choice for automation.
            if (ch.Current) AutomationProperties.SetItemStatus(chip, "current");
            panel.Children.Add(chip);
        }
        return panel;
    }

    internal static ToggleButton Toggle(PosDesignEditor ed, string text, bool on, string id, JsonObject? op, string toast)
    {
        var chip = Ux.Chip(text, on, id, () => Step(ed, op, toast));
        chip.Margin = new Thickness(0, 0, 6, 6);
        // A missing op leaves the toggle visible but disabled. Step would ignore it anyway.
        chip.IsEnabled = op is not null;
        Target(chip, ed);
        AutomationProperties.SetItemStatus(chip, on ? "on" : "off");
        return chip;
    }

    /// <summary>One sheet control straight through the editor's single stepper: the sheet holds nothing.</summary>
    internal static void Step(PosDesignEditor ed, JsonObject? op, string toast)
    {
        // A null op means there is nothing to apply, so the click does nothing.
        if (op is null) return;
        ed.Shell.Design.Apply(op, toast);
    }

    /// <summary>Keeps a sheet live while it is shown: every design change re-renders it, and keyboard focus
    /// returns to the toggle that held it (by automation id). With <paramref name="anyButton"/> any button
    /// with that id qualifies, falling back to the checked toggle. Once attached, focus goes to the checked
    /// toggle or the first one.</summary>
    internal static void Live(UserControl sheet, PosDesignEditor ed, Action render, bool anyButton = false)
    {
        sheet.AttachedToVisualTree += (_, _) =>
        {
            // The handler is added on attach and removed on detach, so a closed sheet stops
            // re-rendering.
            ed.Shell.Design.Changed += Render;
            // Posted at background priority so focus is set after the first layout pass.
            Dispatcher.UIThread.Post(() =>
            {
                // Prefers the checked toggle and falls back to the first enabled one.
                ToggleButton? t = Find(sheet, t => t.IsChecked == true)
                                  ?? Find(sheet, _ => true);
                t?.Focus(NavigationMethod.Tab);
            }, DispatcherPriority.Background);
        };
        sheet.DetachedFromVisualTree += (_, _) => ed.Shell.Design.Changed -= Render;
        void Render()
        {
            Dispatcher.UIThread.Post(() =>
            {
                // Reads the automation id of the focused control before render replaces it, and
                // only when that control lies inside this sheet.
                string? focused = TopLevel.GetTopLevel(sheet)?.FocusManager?.GetFocusedElement() is Control f
                                  && sheet.IsVisualAncestorOf(f) ? f.GetValue(AutomationProperties.AutomationIdProperty) : null;
                // The render rebuilds the controls, so the old focused control no longer exists.
                render();
                if (!string.IsNullOrEmpty(focused))
                    Dispatcher.UIThread.Post(() => {
                        // With anyButton, any Button matches the saved id, and ToggleButton counts
                        // because it derives from Button. Otherwise only toggles match.
                        Button? b = anyButton
                                 ? FindButton(sheet, b => b.GetValue(AutomationProperties.AutomationIdProperty) == focused)
                                 : Find(sheet, t => t.GetValue(AutomationProperties.AutomationIdProperty) == focused);
                        // The fallback to the checked toggle applies only in anyButton mode.
                        b ??= anyButton ? Find(sheet, t => t.IsChecked == true) : null;
                        b?.Focus(NavigationMethod.Tab);
                    }, DispatcherPriority.Input);
            });
        }
        // Disabled controls are skipped, so focus never lands on a disabled chip.
        static ToggleButton? Find(Visual root, Func<ToggleButton, bool> match)
            => root.GetVisualDescendants().OfType<ToggleButton>().FirstOrDefault(t => t.IsEffectivelyEnabled && match(t));
        static Button? FindButton(Visual root, Func<Button, bool> match)
            => root.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.IsEffectivelyEnabled && match(b));
    }

    /// <summary>A full-width "reset to the automatic layout" button that applies the given op.</summary>
    internal static Control ResetButton(PosDesignEditor ed, string id, JsonObject op, string toast)
    {
        Button b = Ux.Button(PosAppStrings.DesignModeListViewReset, id, () => Step(ed, op, toast));
        b.Margin = new Thickness(0, 8, 0, 0);
        return Ux.Wide(b);
    }

    /// <summary>How many recorded steps the session holds (0 when closed).</summary>
    internal static int Steps(PosDesignEditor ed)
    {
        PosDesignSession? d = ed.Shell.Design.Session;
        // A null or closed session counts as zero steps.
        return d is { Closed: false } ? d.Ops.Count : 0;
    }

    /// <summary>Sheet footer: an unsaved-changes note, Undo ↶ and Exit and Save. Undo is available only once
    /// this sheet's activation has recorded a step. Exit and Save closes every sheet and opens the save
    /// page.</summary>
    internal static Control Footer(PosDesignEditor ed, int openedAt)
    {
        PosDesignBlockStrings st = Strings(ed);
        PosDesignSession? d = ed.Shell.Design.Session;
        // Both the save button and the unsaved note depend on the session being open and dirty.
        bool show = d is { Closed: false } && d.Dirty;
        var undo = Ux.Button("↶", "pos-dm-sheet-undo", () => ed.Shell.Design.Undo(),
                             enabled: d is not null && !d.Closed && d.CanUndo && Steps(ed) > openedAt);
        AutomationProperties.SetName(undo, PosAppStrings.DesignModeUndo);
        ToolTip.SetTip(undo, PosAppStrings.DesignModeUndo);
        undo.Padding = new Thickness(0); undo.HorizontalContentAlignment = HorizontalAlignment.Center;
        Target(undo, ed);
        var save = Ux.Button(PosAppStrings.DesignModeExitSave, "pos-dm-sheet-save", () => {
            // Every sheet is closed before the save page opens.
            ed.Shell.CloseAll<Control>();
            ed.Shell.Design.OpenSave();
        }, ButtonKind.Primary, enabled: show);
        Target(save, ed);
        save.Margin = new Thickness(8, 0, 0, 0);
        var note = Ux.Caption(show ? st.Unsaved : "");
        note.VerticalAlignment = VerticalAlignment.Center;
        note.TextWrapping = TextWrapping.Wrap;
        // The note takes the remaining width, while undo and save size to their content.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        Grid.SetColumn(undo, 1); Grid.SetColumn(save, 2);
        grid.Children.Add(note); grid.Children.Add(undo); grid.Children.Add(save);
        return grid;
    }
}

/// <summary>Block settings sheet for the visible catalog: view, tile size, columns, the photo and price
/// toggles, name lines and reset.</summary>
public sealed class PosDesignCatalogSheet : UserControl, IPosSheet
{
    readonly PosDesignEditor _ed;
    readonly int _openedAt;
    readonly StackPanel _col = new();
    readonly Border _foot = new();

    public PosDesignCatalogSheet(PosDesignEditor ed)
    {
        // The step count is recorded before the first render, so steps taken earlier cannot be
        // undone from this sheet.
        _ed = ed; _openedAt = PosDesignBlockSheets.Steps(ed);
        // The footer border is passed into the frame once. Render only swaps its child.
        Content = PosSheet.Frame(PosAppStrings.DesignModeCatalogTitle, _col,
            () => ed.Shell.Close(this), "pos-dm-catalog", _foot, padWork: true, scrollWork: true);
        // The sheet renders once now and again on each design change. anyButton lets focus return
        // to non-toggle buttons such as the reset button.
        Render();
        PosDesignBlockSheets.Live(this, ed, Render, anyButton: true);
    }

    void Render()
    {
        // Every render rebuilds the column and the footer from scratch.
        _col.Children.Clear();
        _foot.Child = PosDesignBlockSheets.Footer(_ed, _openedAt);
        OrderTakingView? screen = _ed.Shell.TakingView;
        // Without an order-taking view the column stays empty but the footer remains.
        if (screen is null) return;
        PosDesignBlockStrings st = PosDesignBlockSheets.Strings(_ed);
        // deviceOwn adds a caption under the view choices.
        var (now, deviceOwn) = screen.DesignCatalogNow();
        string toast = st.ToastCatalog;
        _col.Children.Add(PosDesignBlockSheets.Choices(_ed, PosDesignCatalogRules.Views(now), "pos-dm-catalog-view-", st.ViewName, toast));
        if (deviceOwn)
            _col.Children.Add(Ux.Caption(st.DeviceOwn));
        IReadOnlyList<PosDesignChoice> sizes = PosDesignCatalogRules.Sizes(now);
        // The tile size and columns sections appear only when their rules return choices.
        if (sizes.Count > 0)
        {
            _col.Children.Add(Ux.Section(st.TileSize));
            _col.Children.Add(PosDesignBlockSheets.Choices(_ed, sizes, "pos-dm-catalog-size-", st.SizeName, toast));
        }
        IReadOnlyList<PosDesignChoice> cols = PosDesignCatalogRules.Columns(now);
        if (cols.Count > 0)
        {
            _col.Children.Add(Ux.Section(st.Columns));
            // The "auto" tail is shown as the localized Auto text. Other tails are shown as they
            // are.
            _col.Children.Add(PosDesignBlockSheets.Choices(_ed, cols, "pos-dm-catalog-cols-", t => t == "auto" ? st.Auto : t, toast));
        }
        var panel = new WrapPanel { Margin = new Thickness(0, 2, 0, 8) };
        PosDesignChoice? photo = PosDesignCatalogRules.Photo(now);
        // The photo toggle appears only when its rule returns a choice. The price toggle is always
        // shown.
        if (photo is not null)
            panel.Children.Add(PosDesignBlockSheets.Toggle(_ed, st.Photo, photo.Current, "pos-dm-catalog-photo", photo.Op, toast));
        PosDesignChoice price = PosDesignCatalogRules.Price(now);
        panel.Children.Add(PosDesignBlockSheets.Toggle(_ed, st.Price, price.Current, "pos-dm-catalog-price", price.Op, toast));
        _col.Children.Add(panel);
        _col.Children.Add(Ux.Section(st.NameLines));
        _col.Children.Add(PosDesignBlockSheets.Choices(_ed, PosDesignCatalogRules.Lines(now), "pos-dm-catalog-lines-", t => t, toast));
        _col.Children.Add(PosDesignBlockSheets.ResetButton(_ed, "pos-dm-catalog-reset", PosDesignCatalogRules.Reset(), toast));
    }
}
