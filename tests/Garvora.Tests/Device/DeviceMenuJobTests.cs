using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.LogicalTree;
using Garvora.Platform.Linux.Secrets;
using Garvora.Pos;
using Xunit;

namespace Garvora.Tests.Device;

/// <summary>The device menu as the shell opens it: what is set there is this register's own and survives a restart.</summary>
public sealed class DeviceMenuJobTests
{
    [AvaloniaFact]
    public async Task RegisterNameAndAutoLockSetInTheDeviceMenuAreKeptForTheNextStart()
    {
        await using var till = await SignedIn.StartAsync("device-menu");
        await till.SignInAsync();
        var shell = await till.ShellAsync();
        shell.OpenDeviceMenu();
        Control? Find(string id) => till.Window!.GetLogicalDescendants().OfType<Control>().FirstOrDefault(c => AutomationProperties.GetAutomationId(c) == id);
        Control Part(string id)
        {
            // The menu draws itself once it is loaded.
            for (var i = 0; Find(id) is null && i < 100; i++)
            {
                AvaloniaHeadlessPlatform.ForceRenderTimerTick();
                Dispatcher.UIThread.RunJobs();
            }
            return Find(id) ?? throw new InvalidOperationException(id);
        }
        void Tap(string id)
        {
            var peer = ControlAutomationPeer.CreatePeerForElement(Part(id));
            if (peer is IToggleProvider toggle) toggle.Toggle();
            else ((IInvokeProvider)peer).Invoke();
            Dispatcher.UIThread.RunJobs();
        }

        Tap("pos-menu-device-settings");
        ((TextBox)Part("pos-register-name")).Text = "Касса у окна";
        Dispatcher.UIThread.RunJobs();
        Tap("pos-auto-lock-10");

        var file = Directory.GetFiles(till.Dir, "pos-prefs.json", SearchOption.AllDirectories).Single();
        var next = new PosPrefs(file, new FileSecretStore(Path.Combine(till.Dir, "bridge.json"), NullLog.Instance));
        Assert.Equal(("Касса у окна", 10), (next.RegisterName, next.AutoLockChoice));
    }
}
