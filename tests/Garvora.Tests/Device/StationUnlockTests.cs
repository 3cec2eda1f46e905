/*
 * Exercises offline PIN unlock on a station, using a bundle of operators and PINs that the station
 * gets when it registers with the cloud. Each test signs in a manager, registers location "loc-1"
 * under the name "Front", and then unlocks by PIN. The first test calls the autonomy model
 * directly and moves the station clock past the bundle's life. The second and third tests drive
 * the Avalonia shell. There, a PIN unlock makes the person the till's operator, and locking or
 * resetting clears both the till and the station. The third test reaches station mode after the
 * cloud withdraws the sign-in.
 */
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Garvora.Auth;
using Garvora.Pos.App.Platform;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Platform.Linux.Secrets;
using Garvora.Pos.Money;
using Garvora.Pos.Offline;
using Garvora.Sync.Autonomy;
using Garvora.Tests.Taking;
using Xunit;

namespace Garvora.Tests.Device;

/// <summary>The station set up against the cloud stand-in, then a cashier unlocking it by PIN with no network.</summary>
public sealed class StationUnlockTests : IAsyncLifetime
{
    /// <summary>
    /// Till started fresh for each test in InitializeAsync and disposed in DisposeAsync.
    /// </summary>
    private SignedIn _till = null!;
    /// <summary>
    /// Manager sign-in used to create the autonomy object and to post staff credentials.
    /// </summary>
    private AuthServices _auth = null!;

    public async Task InitializeAsync()
    {
        // The "--bundle-ttl" of 3600 seconds is what makes the first test's two-hour clock shift
        // land past the bundle's expiry.
        _till = await SignedIn.StartAsync("station", "--bundle-ttl", "3600");
        _auth = await _till.SignInAsync("manager@example.test");
        // KeyStore is a static factory, so this replaces it before every test. Station keys then
        // go to a keys.json inside this test's till directory.
        PosAutonomy.KeyStore = () => new LinuxStationKeys(new FileSecretStore(Path.Combine(_till.Dir, "keys.json"), NullLog.Instance));
    }

    public async Task DisposeAsync() => await _till.DisposeAsync();

    /// <summary>
    /// Feeds each character as a digit, then submits, the same order the pick's PIN pad uses.
    /// </summary>
    private static void Type(PosAutonomy a, string pin)
    {
        foreach (var c in pin) a.Digit(c);
        a.Submit();
    }

    [Fact]
    public async Task ProvisionedBundleUnlocksByPinUntilItExpires()
    {
        // Before registration, Station already exists but Active stays null.
        var autonomy = PosAutonomy.Create(_auth, "inst-1", NullLog.Instance);
        var station = autonomy.Station!;
        Assert.Null(autonomy.Active);
        // Unlocking before any bundle is provisioned is refused with the reason "not_provisioned",
        // not judged as a wrong PIN.
        Assert.Equal(new PosUnlockResult.Refused("not_provisioned"), station.Unlock(new Person("staff", "st-2"), "2222"));

        // A PIN changed in Staff access is the one the bundle carries.
        await _till.Staff(_auth).PostAsync("staff/credentials", new JsonObject { ["actor"] = "st-1", ["target"] = "st-3", ["pin"] = "4321" }, default);
        // Registration comes after the credential post, so the bundle it provisions carries st-3's
        // PIN 4321 rather than 3333.
        await autonomy.RegisterAsync("loc-1", "Front");
        Assert.Null(autonomy.Ui.Value.Error);
        Assert.Same(station, autonomy.Active);
        var cashier = station.Operators().Single(o => o.Person.Id == "st-2");
        var waiter = new Person("staff", "st-3");
        // The old PIN 3333 is judged Wrong, not Refused, because a bundle now exists. Calling
        // Unlock on the station directly skips the autonomy UI.
        Assert.IsType<PosUnlockResult.Wrong>(station.Unlock(waiter, "3333"));
        Assert.IsType<PosUnlockResult.Ok>(station.Unlock(waiter, "4321"));
        // Clears the session that the direct unlock opened, so the UI path below starts with
        // nobody on the station.
        autonomy.Lock();

        autonomy.Pick(cashier);
        Type(autonomy, "1111");
        // A wrong PIN through the UI leaves the session null and puts the wrong-PIN text into
        // PinError.
        Assert.Equal(PosAppStrings.AutonomyWrongPin, autonomy.Ui.Value.PinError);
        Assert.Null(station.Session);
        Type(autonomy, "2222");
        // The session equals the same operator record that Operators() returned for st-2.
        Assert.Equal(cashier, station.Session);

        // An hour later the bundle has run out: the same PIN no longer opens the till, and no station mode either.
        autonomy.Lock();
        // Moves the station's clock two hours ahead, which is past the 3600-second bundle life set
        // at start.
        station.Now = () => DateTimeOffset.UtcNow.AddHours(2);
        autonomy.Pick(cashier);
        Type(autonomy, "2222");
        Assert.Null(station.Session);
        Assert.Equal(PosAppStrings.AutonomyRefusedExpired, autonomy.Ui.Value.PinError);
        var owner = station.Account.OwnerId!;
        // Decide gets the same probe of this station at two different times. Two hours ahead, it
        // falls back to SignIn. At the current time, it still chooses StationMode.
        Assert.Equal(PosStart.SignIn, PosStationMode.Decide(false, new PosStationAccount(station.Account.Brand!, owner),
            PosStationMode.Probe(station), DateTimeOffset.UtcNow.AddHours(2).ToUnixTimeSeconds()));
        Assert.Equal(PosStart.StationMode, PosStationMode.Decide(false, new PosStationAccount(station.Account.Brand!, owner),
            PosStationMode.Probe(station), DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
    }

    [AvaloniaFact]
    public async Task PinThatOpensTheStationOnTheTillMakesItsPersonTheOperatorInTheirRoleAndClosesThePickAndTheLockTakesThemOffAgain()
    {
        // Uses its own till. The bundle TTL option is not passed here.
        await using var till = await SignedIn.StartAsync("station-shell");
        await till.SignInAsync("manager@example.test");
        var shell = await till.ShellAsync();
        var autonomy = shell.Session.Autonomy;
        await autonomy.RegisterAsync("loc-1", "Front");
        shell.OpenAutonomyPick();
        // Picks st-2 directly on the model, but submits through the UI button below.
        autonomy.Pick(autonomy.Station!.Operators().Single(o => o.Person.Id == "st-2"));
        foreach (var c in "2222") autonomy.Digit(c);

        // Submits by tapping the automation id, so the shell's own handler runs the unlock.
        await ShellTakingTests.TapAsync(shell, "autonomy-pin-submit");
        await ShellTakingTests.UntilAsync(() => ShellTakingTests.Find(shell, "autonomy-pick-sheet") is null);
        await ShellTakingTests.UntilAsync(() => shell.Session.Operator.Value.Operator is not null);
        // The operator record carries the person's sub, display name and role "cashier".
        Assert.Equal(new PinOperator("st-2", "Борис Котов", "cashier"), shell.Session.Operator.Value.Operator);

        // «Работа без связи» → «Заблокировать кассу»: nobody on the till or the station, and the pick asks for a PIN.
        shell.OpenAutonomy();
        // Looked up again on each call, because the lock button only appears once the autonomy
        // view opened above has rendered.
        Button LockButton() => shell.Window.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => Equals(b.Content, PosAppStrings.AutonomyLockTill))!;
        await ShellTakingTests.UntilAsync(() => LockButton() is not null);
        // Raises Click directly, without pointer input. The assertions below check the state right
        // after.
        LockButton().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Null(shell.Session.Operator.Value.Operator);
        Assert.Null(autonomy.Station!.Session);
        // Locking reopens the pick sheet, so the next person has to enter a PIN.
        await ShellTakingTests.UntilAsync(() => ShellTakingTests.Find(shell, "autonomy-pick-sheet") is not null);
    }

    [AvaloniaFact]
    public async Task InStationModeTheCashierSwitchAndResetAskTheStationsPickWhosePinPutsThePersonBack()
    {
        await using var till = await SignedIn.StartAsync("station-reset");
        var auth = await till.SignInAsync("manager@example.test");
        var shell = await till.ShellAsync();
        await shell.Session.Autonomy.RegisterAsync("loc-1", "Front");
        // The sign-in is withdrawn at the cloud (from a copy of the till's sign-in: each secrets file has its one store):
        // at the first 401 the window goes over to the station's PINs.
        Directory.CreateDirectory(Path.Combine(till.Dir, "other"));
        // The copy gives a second till the same sign-in with its own secrets file, so signing out
        // there does not touch the first till's store.
        File.Copy(Path.Combine(till.Dir, "secrets.json"), Path.Combine(till.Dir, "other", "secrets.json"));
        var other = till.Till("other");
        await other.Sessions.RestoreAsync();
        // Signing out from the copy withdraws the sign-in at the cloud for both tills.
        await other.Gateway.SignOutAsync();
        // The first till's next storage call fails. That failure is what moves its window to
        // station mode.
        await Assert.ThrowsAsync<HttpRequestException>(() => auth.Storage.DownloadTextAsync(auth.Sessions.Brand.DataBucket, "users/own-1/locations.json"));
        // Waits for the window to replace its shell with a new one whose session is in station
        // mode.
        await ShellTakingTests.UntilAsync(() => till.Window!.Shell != shell && till.Window.Shell!.Session.StationMode.Value);
        // Rebinds shell, because the previous instance is no longer the one the window shows.
        shell = till.Window!.Shell!;
        var autonomy = shell.Session.Autonomy;
        // Waits for the pick sheet, picks the person, types and taps submit, then waits until the
        // till's operator sub equals id.
        async Task UnlockAsync(string id, string pin)
        {
            await ShellTakingTests.UntilAsync(() => ShellTakingTests.Find(shell, "autonomy-pick-sheet") is not null);
            autonomy.Pick(autonomy.Station!.Operators().Single(o => o.Person.Id == id));
            foreach (var c in pin) autonomy.Digit(c);
            await ShellTakingTests.TapAsync(shell, "autonomy-pin-submit");
            await ShellTakingTests.UntilAsync(() => shell.Session.Operator.Value.Operator?.Sub == id);
        }
        await UnlockAsync("st-3", "3333");
        // The cashier's chip asks the station's pick, not the cloud's PIN pad.
        shell.Models.Operator.OpenSwitch();
        // No cloud PIN-pad request is raised, so the switch goes through the station's pick
        // instead.
        Assert.Null(shell.Models.Operator.Pad.Value.Request);
        await UnlockAsync("st-2", "2222");
        // «Сменить кассира»: nobody on the till and none on the station, whose pick asks again.
        shell.Models.Operator.Reset();
        Assert.Null(shell.Session.Operator.Value.Operator);
        Assert.Null(autonomy.Station!.Session);
        await UnlockAsync("st-3", "3333");
    }
}
