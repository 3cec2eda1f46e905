/*
 * Builds a sheet of screen size choices as a vertical stack of full-width buttons. The current
 * choice is marked with a filled circle, the primary button style and a "selected" item status.
 * Pressing a choice closes the sheet through the shell, then hands the chosen id to the view
 * state.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Pos.App.Design.ListMode;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Data;
using Garvora.Pos.Taking;
using Garvora.UI.Controls;
using Garvora.UI.Strings;

namespace Garvora.Pos.App.Design.Fit;

/// <summary>
/// Выбор размера экрана из режима настройки (при неизвестном размере): те же классы, что в меню
/// устройства; «auto» возвращает к определению размера.
/// </summary>
public sealed class PosDesignSizeSheet : UserControl, IPosSheet
{
    public PosDesignSizeSheet(PosDesignViewState vs)
    {
        var body = new StackPanel();
        // With no stored size class, the "auto" choice is treated as current.
        var current = vs.Mode.Shell.Session.Prefs.ScreenSizeClass ?? "auto";
        foreach (var id in PosScreenSizeClass.Choices)
        {
            var text = PosScreenSizeTexts.Choice(id);
            var b = Ux.Button((id == current ? "● " : "○ ") + text, "pos-screen-size-choice-" + id, () =>
            {
                vs.Mode.Shell.Close(this);
                vs.SetSizeClass(id);
            }, id == current ? ButtonKind.Primary : ButtonKind.Normal);
            // Raises each button to at least the layout's minimum touch target; with MinTargetDip
            // 36, a MinHeight of 32 becomes 36.
            b.MinHeight = Math.Max(b.MinHeight, vs.Layout.MinTargetDip);
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            b.Margin = new Avalonia.Thickness(0, 0, 0, 6);
            AutomationProperties.SetItemStatus(b, id == current ? "selected" : "");
            body.Children.Add(b);
        }
        Content = PosSheet.Frame(PosAppStrings.WinScreenSizeTitle, body, () => vs.Mode.Shell.Close(this), "pos-dm-screen-size");
    }
}
