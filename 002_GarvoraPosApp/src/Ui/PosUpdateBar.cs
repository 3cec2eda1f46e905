/*
 * Builds the cashier update banner from one snapshot of the controller's state, or returns null
 * when that state is hidden or has no banner text. For the Available, Ready, Error and Manual
 * stages, the stage sets the banner tone and adds two buttons: install or restart with later,
 * retry with close, or copy with close. Install, restart and copy are handled by the caller, while
 * later and dismiss go straight to the controller.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Core.Update;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;

namespace Garvora.Pos.App.Ui;

/// <summary>Док-баннер предложения обновления: кассирская строка, действия по состоянию.
/// null — пока станции нечего сказать.</summary>
internal static class PosUpdateBar
{
    public static Control? Build(UpdateController updates, Action install, Action restart, Func<string, Task> copy)
    {
        UpdateState s = updates.State;
        // Both checks must pass, so a visible state whose stage has no banner text still yields no
        // control.
        if (!s.Visible || PosUpdateTexts.Banner(s) is not { } text) return null;
        DockPanel panel = new() { Margin = new Avalonia.Thickness(12, 8, 12, 4) };
        StackPanel actions = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Spacing = 8 };
        // Every stage other than Ready or Error, including Available and Manual, gets the Info
        // tone.
        BannerTone tone = s.Stage == UpdateStage.Ready ? BannerTone.Success
            : s.Stage == UpdateStage.Error ? BannerTone.Error : BannerTone.Info;
        switch (s.Stage)
        {
            case UpdateStage.Available:
                actions.Children.Add(Ux.Button(PosAppStrings.UpdateInstall, "pos-update-install", install));
                actions.Children.Add(Ux.Button(PosAppStrings.UpdateLater, "pos-update-later", updates.Later, ButtonKind.Normal));
                break;
            case UpdateStage.Ready:
                actions.Children.Add(Ux.Button(PosAppStrings.WinUpdateRestart, "pos-update-restart", restart));
                actions.Children.Add(Ux.Button(PosAppStrings.UpdateLater, "pos-update-later", updates.Later, ButtonKind.Normal));
                break;
            case UpdateStage.Error:
                actions.Children.Add(Ux.Button(PosAppStrings.UpdateRetry, "pos-update-retry", install));
                actions.Children.Add(Ux.Button(PosAppStrings.UpdateClose, "pos-update-close", updates.Dismiss, ButtonKind.Normal));
                break;
            case UpdateStage.Manual:
                // The lambda captures this snapshot, so it copies the command as it was when the
                // banner was built; a null command copies an empty string.
                actions.Children.Add(Ux.Button(PosAppStrings.WinBridgeCopy, "pos-update-copy", () => copy(s.Command ?? "")));
                actions.Children.Add(Ux.Button(PosAppStrings.UpdateClose, "pos-update-close", updates.Dismiss, ButtonKind.Normal));
                break;
        }
        actions.Margin = new Avalonia.Thickness(8, 0, 0, 0);
        // The actions are docked right and added before the banner, so the banner, as the last
        // child, fills the remaining width.
        DockPanel.SetDock(actions, Dock.Right);
        panel.Children.Add(actions);
        panel.Children.Add(Ux.Banner(text, tone));
        return Ux.Group("pos-update-banner", panel, text);
    }
}
