/*
 * Drives the device menu in a headless Avalonia window as the shell opens it. The first test sets
 * the register name and auto lock, reads the prefs file back as a restart would, then pairs a
 * bridge and checks that phone-facing texts use the name. The second opens the phones sheet twice,
 * asking for a new QR each time. The third opens print documents after device settings and checks
 * that approving asks for a manager's PIN.
 */
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Garvora.Pos.App.Screens;
using Garvora.Pos.App.Session;
using Garvora.Tests.Checkout;
using Garvora.BridgeStandIn;
using Garvora.Platform.Linux.Secrets;
using Garvora.Pos.App.Companions;
using Garvora.Pos;
using Garvora.UI.Controls;
using Garvora.Pos.Money;
using Xunit;
using static Garvora.Tests.Checkout.SheetUi;

namespace Garvora.Tests.Device;

/// <summary>The device menu as the shell opens it: what is set there is this register's own and survives a restart.</summary>
public sealed class DeviceMenuJobTests
{
    [AvaloniaFact]
    public async Task RegisterNameAndAutoLockSetInTheDeviceMenuAreKeptForTheNextStartAndPhonesSeeTheName()
    {
        await using var till = await SignedIn.StartAsync("device-menu");
        await till.SignInAsync();
        var shell = await till.ShellAsync();
        shell.OpenDeviceMenu();
        // Looks up controls by automation id among the window's logical descendants.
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
            // Acts through automation peers: a toggle is toggled, anything else must be invokable.
            // Queued UI work is then run so the effect lands.
            var peer = ControlAutomationPeer.CreatePeerForElement(Part(id));
            if (peer is IToggleProvider toggle) toggle.Toggle();
            else ((IInvokeProvider)peer).Invoke();
            Dispatcher.UIThread.RunJobs();
        }

        Tap("pos-menu-device-settings");
        ((TextBox)Part("pos-register-name")).Text = "Касса у окна";
        // Runs the queued work so the new name is taken in before the next tap.
        Dispatcher.UIThread.RunJobs();
        Tap("pos-auto-lock-10");

        // The prefs file is found by name anywhere under the till directory, and a new PosPrefs
        // reads it as a fresh start would.
        var file = Directory.GetFiles(till.Dir, "pos-prefs.json", SearchOption.AllDirectories).Single();
        var next = new PosPrefs(file, new FileSecretStore(Path.Combine(till.Dir, "bridge.json"), NullLog.Instance));
        Assert.Equal(("Касса у окна", 10), (next.RegisterName, next.AutoLockChoice));

        // The name, not the computer's, is what the phone sees in a handoff and a pairing of the till itself.
        var session = shell.Session;
        // Port 0 lets the system pick a free port, and the bridge keeps its data under the till
        // directory.
        await using var bridge = new BridgeStandIn.BridgeStandIn(new BridgeOptions { Port = 0, DataDir = Path.Combine(till.Dir, "bridge") });
        await bridge.StartAsync();
        // Pairing needs the bridge's address, port and PIN, then a confirm.
        await session.Bridge.StartPairAsync("127.0.0.1", bridge.Port, bridge.Pin);
        await session.Bridge.ConfirmAsync(true);
        Assert.StartsWith("Касса у окна", PhoneHandoffSession.StationLine(session, new PhoneHandoffView()));
        _ = CompanionsSheet.ShowAsync(shell, session);
        await session.Companions.RefreshAsync();
        await Garvora.Tests.Taking.ShellTakingTests.TapAsync(shell, "pos-station-pair-self");
        // The till's own pairing shows up only later, so the list is refreshed every 20 ms, up to
        // 100 times, until a device carries the register name.
        for (var i = 0; i < 100 && !session.Companions.View.Devices.Any(d => d.Name == "Касса у окна"); i++)
        {
            await Task.Delay(20);
            await session.Companions.RefreshAsync();
            Dispatcher.UIThread.RunJobs();
        }
        Assert.Contains(session.Companions.View.Devices, d => d.Name == "Касса у окна");
        // Closes the companions sheet, which was opened without awaiting.
        await Garvora.Tests.Taking.ShellTakingTests.TapAsync(shell, "pos-station-close");
    }

    [AvaloniaFact]
    public async Task PhonesSheetOpensTwiceAndRedrawsItsQrCountdownWithoutAnError()
    {
        await using var till = await SignedIn.StartAsync("phones-twice");
        await using var bridge = new Garvora.BridgeStandIn.BridgeStandIn(new() { Port = 0, DataDir = Path.Combine(till.Dir, "bridge") });
        await bridge.StartAsync();
        // The shell with its screen drawn, so the sheet opens in the window's dialog layer; the station needs a bridge.
        var shell = await Taking.ShellTakingTests.ShellAsync(till, "manager@example.test");
        await shell.Session.Bridge.StartPairAsync("127.0.0.1", bridge.Port, bridge.Pin);
        await shell.Session.Bridge.ConfirmAsync(true);
        // Two rounds check that the sheet opens and redraws again after it has been closed once.
        for (var i = 0; i < 2; i++)
        {
            var shown = CompanionsSheet.ShowAsync(till.Window!, shell.Session);
            // The QR button appears in the dialog only once the station is on.
            await UntilAsync(() => Sheet<GarvoraDialog>(till.Window!)?.GetVisualDescendants().OfType<Button>()
                .FirstOrDefault(b => AutomationProperties.GetAutomationId(b) == "pos-station-qr-new"), "станция не включилась");
            // A new QR redraws the sheet, its countdown placed again under the code.
            Tap(till.Window!, "pos-station-qr-new");
            // After the redraw, the countdown's content must be a non-empty TextBlock.
            await UntilAsync(() => Part<UserControl>(till.Window!, "pos-station-qr-left").Content is TextBlock { Text.Length: > 0 }, "срок QR не показан");
            Tap(till.Window!, "pos-station-close");
            // Awaiting the sheet task makes each round start with the sheet closed.
            await shown;
        }
    }

    /// <summary>Print documents opened after the device settings still ask a manager ("Ask a manager" brings up the PIN
    /// pad); the tape-width chips of the preview name their widths.</summary>
    [AvaloniaFact]
    public async Task PrintDocumentsOpenedAfterTheDeviceSettingsAskAManager()
    {
        await using var till = await SignedIn.StartAsync("device-print-docs");
        await till.SignInAsync();
        var shell = await till.ShellAsync();
        shell.OpenDeviceMenu();
        var menu = await SheetUi.UntilAsync(() => SheetUi.Sheet<DeviceMenuView>(till.Window!), "меню не открылось");
        await SheetUi.UntilAsync(() => menu.GetVisualDescendants().Any(c => AutomationProperties.GetAutomationId(c) == "pos-menu-device-settings"), "пункта нет");
        SheetUi.Tap(menu, "pos-menu-device-settings");
        await SheetUi.UntilAsync(() => till.Window!.GetVisualDescendants().Any(c => AutomationProperties.GetAutomationId(c) == "pos-print-docs-longpress-toggle"), "настроек устройства нет");

        // Opens print documents for pos.receipt while the device settings are still on screen.
        PrintDocsView.Open(shell, "pos.receipt");
        var docs = await SheetUi.UntilAsync(() => SheetUi.Sheet<PrintDocsView>(till.Window!), "печать документов не открылась");
        await SheetUi.UntilAsync(() => docs.GetVisualDescendants().Any(c => AutomationProperties.GetAutomationId(c) == "pos-print-docs-approve"), "кнопки нет");
        // A tape-width chip's text begins with 80 and a space.
        Assert.Contains(docs.GetVisualDescendants().OfType<TextBlock>(), t => t.Text?.StartsWith("80 ") == true);
        SheetUi.Tap(docs, "pos-print-docs-approve");
        // The approve button must put an Approve request on the operator's PIN pad.
        await SheetUi.UntilAsync(() => shell.Models.Operator.Pad.Value.Request is PinPadRequest.Approve, "менеджера не спросили");
    }
}
