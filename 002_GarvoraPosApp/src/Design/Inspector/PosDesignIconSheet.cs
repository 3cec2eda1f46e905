using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Threading;
using Garvora.Pos.App.Design.Commands;
using Garvora.Pos.App.Design.TextInput;
using Garvora.Pos.App.Screens;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Avalonia.Layout;
using Garvora.Pos.Design.Keyboard;
using Garvora.Pos.Design.Model;
using Garvora.Pos.Icons;
using Garvora.UI.Theme;
using static Garvora.Pos.App.Ui.Ux;

namespace Garvora.Pos.App.Design.Inspector;

/// <summary>The picker behind the icon button's Icon value: a name field to search by, and the matching icons under
/// it as one button each (<see cref="PosDesignIconSearch"/>). A blank search lists them all, with the one already
/// chosen floated to the top; a search that finds nothing says so and lists none. A sheet the shell hosts, not
/// the editor.</summary>
public sealed class PosDesignIconSheet : UserControl, IPosSheet
{
    readonly PosDesignEditor _ed;
    readonly string _id;
    readonly TextBox _search;
    readonly string? _current;
    readonly WrapPanel _grid = new();
    readonly TextBlock _none = Muted(PosAppStrings.DesignModeNamesRefuseIcon);
    /// <summary>The search result; OnEnter reads this, so Enter after a miss takes nothing.</summary>
    IReadOnlyList<string> _found = System.Array.Empty<string>();

    public PosDesignIconSheet(PosDesignEditor ed, string id, string name, string? current)
    {
        _ed = ed;
        _id = id;
        _current = current;
        _search = Input("pos-dm-icon-search", PosAppStrings.DesignModeIconSearch, "", multiline: false, mono: false, px: 0);
        // Every keystroke rebuilds the whole grid.
        _search.TextChanged += (_, _) => Fill();
        _search.Attach(PosDesignFieldKind.Sizes, ed.Shell.Session.Locale);

        // Null resets the button to its default icon, so this is disabled when no icon is set.
        var clear = Button(PosAppStrings.DesignModeIconDefault, "pos-dm-icon-clear", () => Pick(null), enabled: current is not null);

        var stack = new StackPanel();
        stack.Children.Add(Ux.Wide(clear));
        stack.Children.Add(Labeled(PosAppStrings.DesignModeIconSearch, _search));
        _none.Margin = new Thickness(0, 8, 0, 0);
        _none.IsVisible = false;
        stack.Children.Add(_none);
        _grid.Margin = new Thickness(0, 8, 0, 8);
        stack.Children.Add(_grid);

        Content = PosSheet.Frame(PosAppStrings.DesignModeActIcon + " · " + name, stack, () => ed.Shell.Close(this), "pos-dm-icon-sheet");
        Fill();
        // With a hardware keyboard the search field takes focus once loaded; on touch it waits for a tap
        if (!ed.Shell.Window.AppTheme.Touch)
            Loaded += (_, _) => Dispatcher.UIThread.Post(() => _search.Focus(), DispatcherPriority.Background);
    }

    void Fill()
    {
        var query = _search.Text ?? "";
        _found = PosDesignIconSearch.Find(query, PosDesignIconWords.All);
        // Only a non-blank query can be refused. A blank query always lists everything without the
        // notice.
        var refused = !string.IsNullOrWhiteSpace(query) && _found.Count == 0;
        _none.IsVisible = refused;
        IEnumerable<string> shown = _found;
        // OrderBy is stable, so only the current icon moves up and the rest keep the search order.
        // This happens only when the query is blank.
        if (string.IsNullOrWhiteSpace(query) && _current is not null)
            shown = shown.OrderBy(n => n == _current ? 0 : 1);

        _grid.Children.Clear();
        PosIconName icon = default;
        foreach (var n in shown)
        {
            // Names that do not parse as an icon get no button. The same icon variable is refilled
            // on each pass.
            if (!PosIcons.TryParse(n, out icon)) continue;
            var direction = Text(n, "Garvora.Text.Caption", null, false, true);
            var glyph = PosActionIcon.Glyph(icon, direction);
            glyph.Width = glyph.Height = 28;
            glyph.Margin = new Thickness(0);
            var cell = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            cell.Children.Add(glyph);
            var name = n;
            var b = new Button { Content = cell, Margin = new Thickness(0, 0, 6, 6) };
            ToolTip.SetTip(b, n);
            b.Pos(RoleStyle(n == _current ? ButtonKind.Primary : ButtonKind.Normal));
            b.Res(Layoutable.MinWidthProperty, "Pos.Size.Target");
            b.Res(Layoutable.MinHeightProperty, "Pos.Size.Target");
            AutomationProperties.SetAutomationId(b, "pos-dm-icon-" + n);
            AutomationProperties.SetName(b, n);
            if (n == _current) AutomationProperties.SetItemStatus(b, "current");
            b.Click += (_, _) => Pick(name);
            _grid.Children.Add(b);
        }
    }

    void Pick(string? icon)
    {
        _ed.Shell.Close(this);
        _ed.Apply(PosDesignOp.SetIcon(_id, icon), _id);
    }

    /// <summary>Enter takes the best match. False when there is nothing to take, so the shell closes on the press
    /// instead.</summary>
    public bool OnEnter()
    {
        if (_found.Count == 0) return false;
        Pick(_found[0]);
        return true;
    }
}
