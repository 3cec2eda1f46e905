using Garvora.Auth;
using Garvora.Pos.App.Platform;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Platform.Linux.Secrets;
using Garvora.Pos.Offline;
using Garvora.Sync.Autonomy;
using Xunit;

namespace Garvora.Tests.Device;

/// <summary>The station set up against the cloud stand-in, then a cashier unlocking it by PIN with no network.</summary>
public sealed class StationUnlockTests : IAsyncLifetime
{
    private SignedIn _till = null!;
    private AuthServices _auth = null!;

    public async Task InitializeAsync()
    {
        _till = await SignedIn.StartAsync("station", "--bundle-ttl", "3600");
        _auth = await _till.SignInAsync("manager@example.test");
        PosAutonomy.KeyStore = () => new LinuxStationKeys(new FileSecretStore(Path.Combine(_till.Dir, "keys.json"), NullLog.Instance));
    }

    public async Task DisposeAsync() => await _till.DisposeAsync();

    private static void Type(PosAutonomy a, string pin)
    {
        foreach (var c in pin) a.Digit(c);
        a.Submit();
    }

    [Fact]
    public async Task ProvisionedBundleUnlocksByPinUntilItExpires()
    {
        var autonomy = PosAutonomy.Create(_auth, "inst-1", NullLog.Instance);
        var station = autonomy.Station!;
        Assert.Null(autonomy.Active);
        Assert.Equal(new PosUnlockResult.Refused("not_provisioned"), station.Unlock(new Person("staff", "st-2"), "2222"));

        await autonomy.RegisterAsync("loc-1", "Front");
        Assert.Null(autonomy.Ui.Value.Error);
        Assert.Same(station, autonomy.Active);
        var cashier = station.Operators().Single(o => o.Person.Id == "st-2");

        autonomy.Pick(cashier);
        Type(autonomy, "1111");
        Assert.Equal(PosAppStrings.AutonomyWrongPin, autonomy.Ui.Value.PinError);
        Assert.Null(station.Session);
        Type(autonomy, "2222");
        Assert.Equal(cashier, station.Session);

        // An hour later the bundle has run out: the same PIN no longer opens the till, and no station mode either.
        autonomy.Lock();
        station.Now = () => DateTimeOffset.UtcNow.AddHours(2);
        autonomy.Pick(cashier);
        Type(autonomy, "2222");
        Assert.Null(station.Session);
        Assert.Equal(PosAppStrings.AutonomyRefusedExpired, autonomy.Ui.Value.PinError);
        var owner = station.Account.OwnerId!;
        Assert.Equal(PosStart.SignIn, PosStationMode.Decide(false, new PosStationAccount(station.Account.Brand!, owner),
            PosStationMode.Probe(station), DateTimeOffset.UtcNow.AddHours(2).ToUnixTimeSeconds()));
        Assert.Equal(PosStart.StationMode, PosStationMode.Decide(false, new PosStationAccount(station.Account.Brand!, owner),
            PosStationMode.Probe(station), DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
    }
}
