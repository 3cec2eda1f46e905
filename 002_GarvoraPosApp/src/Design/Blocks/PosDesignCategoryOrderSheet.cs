/*
 * A right-hand design-mode sheet for reordering categories one tree level at a time. Render asks
 * the taking view for the current level under the editor's draft order and lists its children,
 * each with ▲/▼ buttons and, where subcategories exist, a › button to descend. ▲/▼ compute the
 * whole new sibling order and send it as a SetCategoryOrder operation for the current parent
 * through PosDesignBlockSheets.Step, and reset sends null. While attached, every design change
 * re-renders the sheet and restores focus to the button with the same automation id.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garvora.Orders.Hall;
using Garvora.Pos.App.Design.Commands;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.App.Screens;
using Garvora.Pos.Design.Model;
using Garvora.Pos.Service.Arrange;
using System.Linq;

namespace Garvora.Pos.App.Design.Blocks;

/// <summary>Лист порядку категорій у режимі дизайну: рівень за рівнем.</summary>
public sealed class PosDesignCategoryOrderSheet : UserControl, IPosSheet
{
    private readonly PosDesignEditor _ed;
    private readonly StackPanel _col = new();
    /// <summary>
    /// The current level: an empty string is the root, otherwise it holds the id of the category
    /// whose children are shown.
    /// </summary>
    private string _parent = "";

    public PosDesignCategoryOrderSheet(PosDesignEditor ed)
    {
        _ed = ed;
        Content = PosSheet.Frame(PosAppStrings.DesignModeCoEntry, _col,
            () => ed.Shell.Close(this), "pos-dm-catorder", canBack: true);
        Render();
        // The sheet subscribes to design changes only while it is in the visual tree, and
        // detaching unsubscribes. Initial focus is posted at Background priority so it runs after
        // the sheet's buttons exist.
        AttachedToVisualTree += (_, _) =>
        {
            ed.Shell.Design.Changed += OnChanged;
            Dispatcher.UIThread.Post(() => FirstRowButton()?.Focus(NavigationMethod.Tab), DispatcherPriority.Background);
        };
        DetachedFromVisualTree += (_, _) => ed.Shell.Design.Changed -= OnChanged;
    }

    public static void Open(PosDesignEditor ed)
        => ed.Shell.Open(new PosDesignCategoryOrderSheet(ed), "design-catorder",
            SheetPlacement.Right, 440);

    /// <summary>«Назад» усередині дерева: рівнем вище; на корені — false, і лист закривається сам.</summary>
    public bool OnBack()
    {
        // This is false at the root or when there is no taking view, so the caller closes the
        // sheet.
        if (_parent.Length == 0 || _ed.Shell.TakingView is not { } host) return false;
        _parent = host.DesignCategoryParent(_parent);
        RenderKeepingFocus();
        return true;
    }

    /// <summary>
    /// The re-render is posted to the UI dispatcher instead of running inside the Changed handler.
    /// </summary>
    private void OnChanged() => Dispatcher.UIThread.Post(RenderKeepingFocus);

    // Перемальовування прибирає всі кнопки, тож фокус губиться;
    // повертаємо його на кнопку з тим самим automation-id.
    private void RenderKeepingFocus()
    {
        // The automation id is captured only when focus lies inside this sheet. Otherwise focused
        // stays null and focus is left where it is.
        var focused = ((TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Control)
             is { } f && this.IsVisualAncestorOf(f))
            ? AutomationProperties.GetAutomationId(f) : null;
        Render();
        Dispatcher.UIThread.Post(() =>
        {
            // The same id is looked up among enabled buttons. If that button is gone or disabled,
            // for example ▲ on a row just moved to first place, focus falls back to the first
            // enabled button.
            var back = !string.IsNullOrEmpty(focused)
                ? Buttons().FirstOrDefault(b => AutomationProperties.GetAutomationId(b) == focused
                      && b.IsEffectivelyEnabled)
                : null;
            (back ?? (string.IsNullOrEmpty(focused) ? null : FirstRowButton()))?.Focus(NavigationMethod.Tab);
        }, DispatcherPriority.Input);
    }

    private System.Collections.Generic.IEnumerable<Button> Buttons() => _col.GetVisualDescendants().OfType<Button>();
    private Button? FirstRowButton() => Buttons().FirstOrDefault(b => b.IsEffectivelyEnabled);

    /// <summary>
    /// A null ids list comes from the reset button and clears this level's order.
    /// </summary>
    private void Step(System.Collections.Generic.IReadOnlyList<string>? ids)
        => PosDesignBlockSheets.Step(_ed, PosDesignOp.SetCategoryOrder(_parent, ids),
            PosAppStrings.DesignModeCoEntry);

    private void Render()
    {
        _col.Children.Clear();
        if (_ed.Shell.TakingView is not { } host) return;
        // Kids follow the draft order. Trail is the path of categories that is shown in the
        // caption.
        var snap = host.DesignCategoryLevel(_parent, _ed.DraftCategoryOrder);
        // Рівень зник (категорію прибрали): повертаємося на корінь.
        if (_parent.Length > 0 && snap.Trail.Count == 0)
        {
            _parent = "";
            snap = host.DesignCategoryLevel(_parent, _ed.DraftCategoryOrder);
        }

        if (_parent.Length > 0)
        {
            var back = Ux.Button("⬅ " + PosAppStrings.DesignModeBack, "pos-catorder-back",
                () => OnBack(), ButtonKind.Quiet);
            back.HorizontalAlignment = HorizontalAlignment.Left;
            Ux.Res(back, Avalonia.Layout.Layoutable.MinHeightProperty, "Pos.Size.Target");
            _col.Children.Add(back);
        }

        var caption = _parent.Length == 0
            ? PosAppStrings.DesignModeCoRoot
            : string.Join(" › ", snap.Trail.Select(c => c.Name)) + " · " + PosAppStrings.DesignModeCoSub;
        _col.Children.Add(Ux.Section(caption));

        // Each row's ▲/▼ closure moves its id within this snapshot of the level's order.
        var ids = snap.Kids.Select(c => c.Id).ToList();
        if (ids.Count == 0) _col.Children.Add(Ux.Caption(PosAppStrings.DesignModeCoEmpty));
        for (int i = 0; i < snap.Kids.Count; i++)
        {
            var cat = snap.Kids[i]; var id = cat.Id;
            var label = Ux.Text(cat.Name, "Garvora.Text.Body", null, wrap: true);
            label.VerticalAlignment = VerticalAlignment.Center;   // рядок не «сплющує» висотою кнопки
            label.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
            // ▲ is disabled on the first row and ▼ on the last. With a single child, both are
            // disabled.
            var up = Small("▲", "pos-catorder-up-" + id,
                PosAppStrings.DesignModeActUp + ": " + cat.Name, i > 0,
                () => Step(PosCategoryOrder.Move(ids, id, CategoryMoveKind.Up)));
            var down = Small("▼", "pos-catorder-down-" + id,
                PosAppStrings.DesignModeActDown + ": " + cat.Name, i < ids.Count - 1,
                () => Step(PosCategoryOrder.Move(ids, id, CategoryMoveKind.Down)));
            var controls = Ux.Row(up, down);
            if (host.DesignCategoryHasKids(id))   // спуск — лише для категорій із підкатегоріями
                controls.Children.Add(Small("›", "pos-catorder-sub-" + id,
                    PosAppStrings.DesignModeCoSub + ": " + cat.Name, true,
                    () => { _parent = id; RenderKeepingFocus(); }));
            var row = Ux.Split(label, controls);
            row.Margin = new Avalonia.Thickness(0, 0, 0, 6);
            _col.Children.Add(Ux.Group("pos-catorder-row-" + id, row, cat.Name));
        }

        var reset = Ux.Button("↺ " + PosAppStrings.DesignModeCsAsPoint,
            "pos-catorder-reset", () => Step(null), enabled: snap.PlaceHas);
        reset.HorizontalAlignment = HorizontalAlignment.Left;
        Ux.Res(reset, Avalonia.Layout.Layoutable.MinHeightProperty, "Pos.Size.Target");
        reset.Margin = new Avalonia.Thickness(0, 6, 0, 0);
        _col.Children.Add(reset);
    }

    /// <summary>
    /// Builds a glyph-only button and uses name as both its accessible name and its tooltip.
    /// </summary>
    private static Button Small(string glyph, string id, string name, bool enabled,
        System.Action run)
    {
        var b = Ux.Button(glyph, id, run, ButtonKind.Normal, enabled);
        AutomationProperties.SetName(b, name);   // стрілка без підпису — назва для екранних читачів
        ToolTip.SetTip(b, name);                    // і на мишачому наведенні (mouse-first)
        // Однаковий розмір цілі дотику для всіх кнопок рядка.
        Ux.Res(b, Avalonia.Layout.Layoutable.MinWidthProperty, "Pos.Size.Target");
        Ux.Res(b, Avalonia.Layout.Layoutable.MinHeightProperty, "Pos.Size.Target");
        b.HorizontalContentAlignment = HorizontalAlignment.Center;
        b.VerticalContentAlignment = VerticalAlignment.Center;
        b.Margin = new Avalonia.Thickness(6, 0, 0, 0);
        return b;
    }
}
