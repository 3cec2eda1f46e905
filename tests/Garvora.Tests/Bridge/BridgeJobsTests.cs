using Garvora.BridgeStandIn;
using Garvora.Device.Bridge;
using Garvora.Pos;
using Garvora.Pos.App.Session;
using Xunit;

namespace Garvora.Tests.Bridge;

/// <summary>The bridge job from the till's session: its bridge on the local bridge stand-in opens the drawer and lists the
/// printers and the card terminal.</summary>
public sealed class BridgeJobsTests
{
    [Fact]
    public async Task TheLocalBridgeOpensTheDrawerAndListsItsPrintersAndTerminal()
    {
        await using var till = await SignedIn.StartAsync("bridge-jobs");
        await using var bridge = new BridgeStandIn.BridgeStandIn(new BridgeOptions { Port = 0, LocalPort = 0, DataDir = Path.Combine(till.Dir, "bridge") });
        await bridge.StartAsync();
        await till.SignInAsync();
        var session = await till.SessionAsync();
        session.Bridge.LocalPort.Value = bridge.LocalPort;

        Assert.Equal(PosPcCommands.DrawerKick.Opened, await session.Bridge.OpenDrawerAsync("loc-1", default));
        Assert.Single(File.ReadAllLines(Path.Combine(bridge.DataDir, "drawer.log")));
        var printers = await PosBillPrinters.ListAsync(session, "loc-1", default);
        Assert.Equal(["printer-receipt", "printer-kitchen"], printers.Where(p => p.Online).Select(p => p.Target.DeviceId));
        var roster = Assert.IsType<BridgeRoster.Ok>(await session.Bridge.LocalRosterAsync(default));
        Assert.Equal(BridgeDeviceHealth.Ok, Assert.Single(roster.Devices, d => d.Role == "terminal").Health);
    }
}
