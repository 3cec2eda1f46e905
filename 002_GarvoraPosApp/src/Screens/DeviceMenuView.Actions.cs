/*
 * Adds the update rows to the device menu's column while Render rebuilds it: a banner with an
 * install button at the top when a newer version is known, and a check button with its status
 * caption (plus a second install button) near the bottom. Both methods read the window's update
 * service, which has a pipeline State and a Row for the last check. Both return without adding
 * anything while updates are disabled.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Core.Update;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Icons;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// The device menu's update rows: the notice at the top when a newer version is known,
/// and the check row with its state near the bottom.
/// </summary>
public sealed partial class DeviceMenuView
{
    private void UpdateAvailableNotice()
    {
        var updates = _shell.Window.Updates;
        var state = updates.State;
        var row = updates.Row;
        // In the Ready, Installing and Restarting stages no notice is shown, whatever the row
        // says.
        if (!updates.Enabled || state.Stage is UpdateStage.Ready or UpdateStage.Installing or UpdateStage.Restarting) return;
        // The row's version wins when the last check found one. Otherwise the pipeline's version
        // counts only while Available or Downloading. For example, a row not Available with the
        // state Downloading shows the state's version and size, with the busy suffix added.
        var version = row.Stage == UpdateRowStage.Available
            ? row.Available
            : state.Stage is UpdateStage.Available or UpdateStage.Downloading ? state.Version : null;
        if (string.IsNullOrEmpty(version)) return;
        var banner = Ux.Banner("⬆ " + PosUpdateTexts.Available(version, row.Stage == UpdateRowStage.Available ? row.SizeBytes : state.SizeBytes)
            + (state.Stage == UpdateStage.Downloading ? " · " + PosAppStrings.UpdateBusy : ""), BannerTone.Info, "pos-update-menu-available");
        _col.Children.Add(banner);
        var install = Item(PosAppStrings.UpdateInstall, Ux.Id("pos-update-menu-available-install"), _shell.Window.InstallUpdate, ButtonKind.Primary);
        install.Margin = new(0, 4, 0, 12);
        _col.Children.Add(install);
    }

    private void UpdateSection()
    {
        var updates = _shell.Window.Updates;
        if (!updates.Enabled) return;
        var row = updates.Row;
        var check = PosActionIcon.With(Ux.ListItem(PosAppStrings.UpdateCheck, Ux.Id("pos-update-check"),
            () => _shell.Window.CheckUpdatesAsync(), false), PosIconName.Update);
        check.HorizontalAlignment = HorizontalAlignment.Stretch;
        check.HorizontalContentAlignment = HorizontalAlignment.Left;
        // The check button is disabled while a check is running. It is enabled again only when a
        // later render sees another row stage.
        check.IsEnabled = row.Stage != UpdateRowStage.Checking;
        check.Margin = new(0, 12, 0, 2);
        _col.Children.Add(check);
        _col.Children.Add(Ux.Caption(PosUpdateTexts.Row(row, false)).TestId("pos-update-check-state"));
        // This install button is skipped once the pipeline is Ready or Installing. Otherwise it
        // can appear together with the top notice's install button.
        if (row.Stage == UpdateRowStage.Available && updates.State.Stage is not (UpdateStage.Ready or UpdateStage.Installing))
            _col.Children.Add(Item(PosAppStrings.UpdateInstall, Ux.Id("pos-update-menu-install"), _shell.Window.InstallUpdate, ButtonKind.Primary));
    }
}
