using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garvora.Pos.App.Platform;
using Garvora.Pos.App.Screens;
using Xunit;
using static Garvora.Tests.Checkout.SheetUi;

namespace Garvora.Tests.Device;

/// <summary>The workstation lock sheet as the device menu opens it: locking writes the autostart entry, a manager's PIN
/// opens the maintenance window and takes the entry away again.</summary>
public sealed class WorkstationLockShellTests
{
    [AvaloniaFact]
    public async Task LockWritesTheAutostartEntryAndAManagerPinOpensMaintenanceAndRemovesIt()
    {
        await using var till = await SignedIn.StartAsync("workstation");
        await till.SignInAsync();
        // The window takes its autostart entry's place from XDG_CONFIG_HOME when it is built: a temp dir, nothing real.
        var config = Path.Combine(till.Dir, "config");
        var was = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        PosShell shell;
        try
        {
            shell = await till.ShellAsync();
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", was);
        }
        var entry = Path.Combine(config, "autostart", "garvora-pos.desktop");
        var guard = till.Window!.Workstation;
        await UntilAsync(() => shell.Session.Controller.Taking.Value.Location is not null, "нет точки у экрана заказа");
        shell.OpenDeviceMenu();
        await UntilAsync(() => Shows(till.Window, "pos-menu-workstation-lock"), "нет пункта замка");
        Tap(till.Window, "pos-menu-workstation-lock");
        var sheet = await UntilAsync(() => Sheet<PosWorkstationLockSheet>(till.Window!), "лист замка не открылся");
        void Choose(string group, int option)
        {
            var chip = Part<UserControl>(sheet, group).GetVisualDescendants().OfType<ToggleButton>().ElementAt(option);
            ((IToggleProvider)ControlAutomationPeer.CreatePeerForElement(chip)).Toggle();
            Dispatcher.UIThread.RunJobs();
        }
        async Task ManagerPinAsync()
        {
            await UntilAsync(() => shell.Models.Operator.Pad.Value.Request is not null, "PIN не спрошен");
            foreach (var d in "1111") shell.Models.Operator.Digit(d);
            await shell.Models.Operator.SubmitAsync();
        }

        Choose("pos-workstation-lock-toggle", 0);
        await UntilAsync(() => File.Exists(entry), "запись автозапуска не создана");
        Assert.True(guard.State.Locked);
        Assert.Contains("--autostart", File.ReadAllText(entry));

        await UntilAsync(() => Shows(sheet, "pos-workstation-maintenance"), "нет кнопки обслуживания");
        Tap(sheet, "pos-workstation-maintenance");
        await ManagerPinAsync();
        await UntilAsync(() => guard.State.Level == PosWorkstationLevel.Maintenance, "обслуживание не открыто");

        Choose("pos-workstation-autostart", 1);
        await ManagerPinAsync();
        await UntilAsync(() => !File.Exists(entry), "запись автозапуска не убрана");
        Choose("pos-workstation-lock-toggle", 1);
        await ManagerPinAsync();
        await UntilAsync(() => !guard.State.Input.Enabled, "замок не снят");
    }

    private static bool Shows(Control root, string id) =>
        root.GetVisualDescendants().OfType<Button>().Any(b => AutomationProperties.GetAutomationId(b) == id && b.IsEnabled);
}
