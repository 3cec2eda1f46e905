/*
 * Builds the customer-screen notice row, or returns null when the screen's notice is None. The
 * ExtendX11 notice gets a warning banner with extend and not-now buttons. Any other notice gets an
 * info banner naming the current screen's number, with swap, turn-off and close buttons. The
 * buttons dock at the right, and the banner takes the rest of the row.
 */
using Avalonia;
using Garvora.Pos.App.Strings;
using Garvora.Pos.Display;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Garvora.Pos.App.Ui;

/// <summary>
/// The customer-screen notice bar: a mirrored-screen warning with an extend action, or a
/// first-shown notice with swap and turn-off actions. Nothing is built while the notice is hidden.
/// </summary>
internal static class PosScreenNoticeBar
{
    public static Control? Build(PosCustomerScreen screen)
    {
        var notice = screen.Notice;
        if (notice == CustomerScreenNotice.None)
            return null;
        var row = new DockPanel { Margin = new Thickness(12, 8, 12, 4) };
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 8,
        };
        Control? copy;
        if (notice == CustomerScreenNotice.ExtendX11)
        {
            copy = Ux.Banner(PosAppStrings.WinCustomerScreenMirrored, BannerTone.Warning, "pos-screen-notice");
            actions.Children.Add(Ux.Button(PosAppStrings.WinCustomerScreenExtend, "pos-screen-notice-extend", () =>
                screen.Extend(ok =>
                {
                    // A successful extend leaves the row untouched.
                    if (ok)
                        return;
                    // On failure the whole row, buttons included, is replaced by the single
                    // WinCustomerScreenExtendLinux warning.
                    row.Children.Clear();
                    row.Children.Add(Ux.Banner(PosAppStrings.WinCustomerScreenExtendLinux, BannerTone.Warning, "pos-screen-notice"));
                }), ButtonKind.Primary, wide: true));
            actions.Children.Add(Ux.Button(PosAppStrings.WinCustomerScreenNotNow, "pos-screen-notice-close",
                screen.DismissNotice, wide: true));
        }
        else
        {
            var monitors = screen.Monitors().Item1;
            // With no current screen the banner shows 0.
            var number = 0;
            var current = screen.Status.Item1;
            if (current != null)
                number = CustomerScreen.Number(monitors, current);
            copy = Ux.Banner(PosAppStrings.WinCustomerScreenFirstShown(number.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                BannerTone.Info, "pos-screen-notice");
            actions.Children.Add(Ux.Button(PosAppStrings.WinCustomerScreenSwap, "pos-screen-notice-swap",
                () => screen.SwapMonitors(), ButtonKind.Primary, wide: true));
            actions.Children.Add(Ux.Button(PosAppStrings.WinCustomerScreenTurnOff, "pos-screen-notice-off",
                screen.TurnOff, wide: true));
            actions.Children.Add(Ux.Button("✕", "pos-screen-notice-close", screen.DismissNotice, wide: true));
        }
        actions.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(actions, Dock.Right);
        // Actions are added before the banner because a DockPanel's last child fills the space
        // left over.
        row.Children.Add(actions);
        row.Children.Add(copy!);
        return row;
    }
}
