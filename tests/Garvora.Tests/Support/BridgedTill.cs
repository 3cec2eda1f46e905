using Garvora.BridgeStandIn;
using Garvora.Pos.App.Session;
using Xunit;

namespace Garvora.Tests;

/// <summary>The shell's models over a signed-in PosSession, with the cloud stand-in and the local bridge stand-in on
/// free loopback ports.</summary>
public abstract class BridgedTill(string name) : IAsyncLifetime
{
    private protected SignedIn _till = null!;
    private protected BridgeStandIn.BridgeStandIn _bridge = null!;
    private protected PosModels _models = null!;

    public async Task InitializeAsync()
    {
        _till = await SignedIn.StartAsync(name);
        _bridge = new BridgeStandIn.BridgeStandIn(new BridgeOptions { Port = 0, LocalPort = 0, DataDir = Path.Combine(_till.Dir, "bridge") });
        await _bridge.StartAsync();
        await _till.SignInAsync();
        var session = await _till.SessionAsync();
        session.Bridge.LocalPort.Value = _bridge.LocalPort;
        _models = new PosModels(session);
    }

    public async Task DisposeAsync()
    {
        await _bridge.DisposeAsync();
        await _till.DisposeAsync();
    }
}
