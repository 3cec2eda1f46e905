using Garvora.BridgeStandIn;
using Garvora.Device.Bridge;
using Garvora.Platform.Linux.Secrets;
using Garvora.Pos;
using Garvora.Pos.Scale;
using Garvora.Print.Bridge;
using Xunit;

namespace Garvora.Tests.Bridge;

public sealed class PosBridgeTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own temporary directory and its
    /// own files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("garvora-bridge-").FullName;
    private BridgeStandIn.BridgeStandIn _standIn = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the system choose a free port, which is read back later through Port. The
        // weight of 750 g is what the scale check confirms as 0.75 kg.
        _standIn = new BridgeStandIn.BridgeStandIn(new BridgeOptions { Port = 0, DataDir = Path.Combine(_dir, "standin"), WeightGrams = 750 });
        await _standIn.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _standIn.DisposeAsync();
        TestDirs.Remove(_dir);
    }

    /// <summary>
    /// Both files live in the test's directory, so any PosBridge built here shares the stored
    /// pairing and its token.
    /// </summary>
    private PosBridge NewBridge() => new(new PosPrefs(Path.Combine(_dir, "pos-prefs.json"),
        new FileSecretStore(Path.Combine(_dir, "secrets.json"), NullLog.Instance)), "till-1");

    private async Task PairAsync(PosBridge bridge, string pin)
    {
        await bridge.StartPairAsync("127.0.0.1", _standIn.Port, pin);
        Assert.Equal(LanTls.ShortFingerprint(_standIn.Fingerprint), bridge.Flow.State.Value.Confirm!.ShortFingerprint);
        await bridge.ConfirmAsync(true);
    }

    [Fact]
    public async Task PairsWithThePrintedPinThenTestsOpensTheDrawerAndReadsTheScale()
    {
        var bridge = NewBridge();
        await PairAsync(bridge, _standIn.Pin == "000000" ? "000001" : "000000");
        Assert.Equal(LanPairError.Pin, bridge.Flow.State.Value.Error);
        Assert.Null(bridge.Pair.Value);

        await PairAsync(bridge, _standIn.Pin);
        Assert.NotNull(bridge.Pair.Value);
        // The pairing is kept: a till started again talks to the bridge without a new PIN.
        bridge = NewBridge();
        await bridge.TestAsync();
        Assert.Equal(BridgeTestOutcome.HasDevice, bridge.TestResult.Value);

        Assert.Equal(PosPcCommands.DrawerKick.Opened, await bridge.OpenDrawerAsync("loc-1", default));
        Assert.Single(File.ReadAllLines(Path.Combine(_standIn.DataDir, "drawer.log")));
        // The weigh sheet's read: the stand-in's weight is stable and confirms 0.75 kg.
        var weight = Assert.IsType<BridgeHttpReply.Answered>(await bridge.LanOpAsync("loc-1", "GET", "/scale/weight", null, TimeSpan.FromSeconds(5), default));
        var weigh = new PosWeighSession();
        // The read is taken at 1000 ms, and Stable and ConfirmKg are asked at the same time, so
        // the read counts as fresh.
        weigh.OnRead(ScaleRead.FromHttp(weight.Status, weight.Body), 1000);
        Assert.True(weigh.Stable(1000));
        Assert.Equal(0.75, weigh.ConfirmKg(1000));

        // Unpaired, the till's key no longer opens the bridge.
        var token = bridge.Pair.Value!.Token;
        await bridge.UnpairAsync();
        Assert.Null(bridge.Pair.Value);
        Assert.DoesNotContain(token, File.ReadAllText(Path.Combine(_standIn.DataDir, "tokens.json")));
    }

    [Fact]
    public async Task ChangedCertificateIsRefusedUntilPairedAgain()
    {
        var bridge = NewBridge();
        await PairAsync(bridge, _standIn.Pin);
        _standIn.RenewCertificate();

        await bridge.TestAsync();
        Assert.Equal(BridgeTestOutcome.CertChanged, bridge.TestResult.Value);
        Assert.Equal(_standIn.Fingerprint, bridge.Flow.State.Value.CertChanged!.Presented);
        Assert.Equal(PosPcCommands.DrawerKick.NoBridge, await bridge.OpenDrawerAsync("loc-1", default));
        Assert.False(File.Exists(Path.Combine(_standIn.DataDir, "drawer.log")));

        // Pairing again pins the new certificate, which clears CertChanged, and the next test
        // finds the device.
        await PairAsync(bridge, _standIn.Pin);
        Assert.Null(bridge.Flow.State.Value.CertChanged);
        await bridge.TestAsync();
        Assert.Equal(BridgeTestOutcome.HasDevice, bridge.TestResult.Value);
    }
}
