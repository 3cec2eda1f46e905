/*
 * Tests the till's start against the test cloud: --version, the shell after sign-in, forget-me
 * sign-out, a register locked at the cloud, station sets, location switching, device-code sign-in
 * and browser sign-in. Most tests start a SignedIn till, sign in, await its shell, then drive
 * models on shell.Models or shell.Session. They check the outcome in the cloud, in the auth
 * sessions or in pos-prefs.json under till.Dir/pos. ShowsAsync waits for a control by automation
 * id, and TypeAsync enters a PIN on the operator pad.
 */
using System.Text.Json.Nodes;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Garvora.Auth;
using Garvora.Auth.Screens;
using Garvora.Auth.Social;
using Garvora.Platform.Linux.Secrets;
using Garvora.Pos.App.Screens;
using Garvora.Pos.Data;
using Xunit;

namespace Garvora.Tests.Start;

/// <summary>The till's window as the program starts it against the cloud stand-in: shell, sign-out, remote lock.</summary>
public sealed class StartTests
{
    /// <summary>
    /// Polls up to 100 times at 20 ms (about 2 s), then checks once more. It returns false instead
    /// of throwing when the id never appears, so the caller's assertion reports the failure.
    /// </summary>
    private static async Task<bool> ShowsAsync(Control root, string id)
    {
        for (var i = 0; i < 100 && !root.GetLogicalDescendants().OfType<Control>().Any(c => AutomationProperties.GetAutomationId(c) == id); i++)
        {
            await Task.Delay(20);
        }
        return root.GetLogicalDescendants().OfType<Control>().Any(c => AutomationProperties.GetAutomationId(c) == id);
    }

    /// <summary>
    /// Each character is pressed as a pad digit. Submit is bounded by 5 s, so a pad that never
    /// answers fails the test with a TimeoutException.
    /// </summary>
    private static async Task TypeAsync(PosShell shell, string pin)
    {
        foreach (var c in pin) shell.Models.Operator.Digit(c);
        await shell.Models.Operator.SubmitAsync().WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public void VersionArgPrintsMajorMinorBuildAndExitsBeforeAnyStart()
    {
        var output = new StringWriter();
        // The current writer is kept so the finally block can restore it even if Main throws;
        // later tests then write to the real console again.
        var was = Console.Out;
        Console.SetOut(output);
        try
        {
            Assert.Equal(0, Garvora.Pos.App.Program.Main(["--version"]));
        }
        finally
        {
            Console.SetOut(was);
        }
        // After trimming, the output must be exactly three dot-separated number groups, such as
        // "1.4.27", with nothing else printed.
        Assert.Matches(@"^\d+\.\d+\.\d+$", output.ToString().Trim());
        // Shell stays null: Main returned 0 before any window or shell was created.
        Assert.Null(Garvora.Pos.App.Program.Shell);
    }

    [AvaloniaFact]
    public async Task SignedInTillOpensTheShellAndForgetMeSignsOutAndDropsTheChosenLocation()
    {
        await using var till = await SignedIn.StartAsync("start");
        await till.SignInAsync();
        var shell = await till.ShellAsync();
        Assert.Equal("cashier@example.test", shell.Session.Auth.Sessions.Tokens.Current?.Email);
        // The location is chosen after the shell opens, so only the forget-me sign-out can remove
        // "loc-1" from pos-prefs.json.
        till.Window!.Prefs.ShiftLocationId = "loc-1";
        // The register model is captured before sign-out so its refresh can still be run on the
        // session that is then gone.
        var register = shell.Models.Register;

        await till.Window.ForgetMeAndSignOutAsync();
        // The signed-out session's minute check of the register ends quietly instead of throwing.
        await register.RefreshAsync();
        // So does the old order screen's print queue poll, which reads the session's life after the session is gone.
        await (Task)typeof(OrderTakingView).GetMethod("PollPrintQueueAsync", System.Reflection.BindingFlags.NonPublic
            | System.Reflection.BindingFlags.Instance)!.Invoke(shell.TakingView, [])!;
        // After sign-out the window holds no shell and exactly one SignInHost.
        Assert.Null(till.Window.Shell);
        Assert.Single(till.Window.GetLogicalDescendants().OfType<SignInHost>());
        Assert.False(await till.Auth.Sessions.IsSignedInAsync());
        // The check is on the raw file text: no trace of "loc-1" may remain in the saved prefs.
        Assert.DoesNotContain("loc-1", File.ReadAllText(Path.Combine(till.Dir, "pos", "pos-prefs.json")));
    }

    [AvaloniaFact]
    public async Task RegisterLockedAtTheCloudIsReturnedOnlyByAManagerPin()
    {
        await using var till = await SignedIn.StartAsync("register");
        // The manager signs in as the owner and is kept as a staff client for posting to the
        // cloud. The second SignInAsync then leaves the till under the default account.
        var owner = till.Staff(await till.SignInAsync("manager@example.test", "owner"));
        await till.SignInAsync();
        var shell = await till.ShellAsync().WaitAsync(TimeSpan.FromSeconds(8));
        var register = shell.Models.Register;
        // Writes a locked state with a reason for this till's device id, as the owner would from
        // the cloud.
        await owner.PostAsync("registers/" + shell.Session.DeviceId, new JsonObject { ["state"] = "locked", ["reason"] = "инвентаризация" }, default);

        // The refresh reads the lock, and ShowsAsync waits for the unlock control to appear.
        await register.RefreshAsync().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(await ShowsAsync(till.Window!, "pos-remote-lock-unlock"));
        // UnlockAsync is not awaited yet: it waits on the manager's pad, so the task is kept while
        // PINs are typed.
        var unlocking = register.UnlockAsync();
        // The minute's check finds the same lock: the sheet and the manager's pad over it stay.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        await register.RefreshAsync().WaitAsync(TimeSpan.FromSeconds(5));
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.NotNull(shell.Models.Operator.Pad.Value.Request);
        // "2222" is refused: the pad shows an error and the register stays Locked. The unlock
        // completes only after "1111".
        await TypeAsync(shell, "2222");
        Assert.NotNull(shell.Models.Operator.Pad.Value.Error);
        Assert.Equal(PosRegisterState.Locked, register.Screen.Value.State);
        await TypeAsync(shell, "1111");
        await unlocking.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(PosRegisterState.Active, register.Screen.Value.State);
        // The unlock reaches the cloud too: the register's record for this device reads "active"
        // again.
        Assert.Equal("active", (string?)(await owner.GetAsync("registers/" + shell.Session.DeviceId, default))?["state"]);
    }

    [AvaloniaFact]
    public async Task StationSetChosenAtTheTillIsKeptInItsPrefs()
    {
        await using var till = await SignedIn.StartAsync("stations");
        await till.SignInAsync();
        var shell = await till.ShellAsync();
        // Waits up to 100 × 20 ms for the session's current location before station sets are
        // opened.
        for (var i = 0; i < 100 && shell.Session.CurrentLocation is null; i++) await Task.Delay(20);
        var sets = shell.Models.StationSet;

        await sets.OpenAsync();
        // Picking the first own set closes the picker, makes that set active and writes its id
        // into pos-prefs.json.
        var set = sets.State.Value.OwnSets.First();
        await sets.PickAsync(set.Id);
        Assert.Equal((false, set.Id), (sets.State.Value.Open, sets.State.Value.ActiveId));
        Assert.Contains(set.Id, File.ReadAllText(Path.Combine(till.Dir, "pos", "pos-prefs.json")));
    }

    [AvaloniaFact]
    public async Task LocationIsSwitchedAgainAndAgainWhileTheTicketIsEmptyButNotOnceItHasALine()
    {
        await using var till = await SignedIn.StartAsync("locations");
        var auth = await till.SignInAsync("manager@example.test");
        // A second location, loc-2, is added to the owner's locations.json in the data bucket
        // before the shell opens, so the shell reads two locations.
        var (bucket, path) = ((await auth.Sessions.BrandAsync()).DataBucket, "users/own-1/locations.json");
        var locations = JsonNode.Parse(await auth.Storage.DownloadTextAsync(bucket, path))!;
        locations["locations"]!.AsArray().Add(new JsonObject { ["id"] = "loc-2", ["name"] = "Кафе на Лесной", ["currency"] = "RUB" });
        await auth.Storage.PutBytesAsync(bucket, path, System.Text.Encoding.UTF8.GetBytes(locations.ToJsonString()));
        var shell = await till.ShellAsync();
        var session = shell.Session;
        // Waits up to 100 × 20 ms for the first location to load on the taking state.
        for (var i = 0; i < 100 && session.Controller.Taking.Value.Location is null; i++) await Task.Delay(20);

        // Switches to loc-2, then back to loc-1. Each time the offer must succeed while the ticket
        // is empty, and the taking state must follow the chosen id.
        foreach (var id in new[] { "loc-2", "loc-1" })
        {
            Assert.True(session.OfferLocationSwitch());
            session.ChooseLocation(id);
            Assert.Equal(id, session.Controller.Taking.Value.Location?.Id);
        }
        for (var i = 0; i < 100 && session.Controller.MenuItem("it-espresso") is null; i++) await Task.Delay(20);
        // Opening the espresso's options gives the ticket a line, after which CanSwitchLocation
        // must be false.
        session.Controller.OpenItemOptions(session.Controller.MenuItem("it-espresso")!);
        Assert.False(session.CanSwitchLocation);
    }

    [AvaloniaFact]
    public async Task DeviceCodeSignInStartsTheTicketOnItsPlaceAsTheCloudDescribesIt()
    {
        await using var till = await SignedIn.StartAsync("device");
        await till.SignInAsync();
        await till.ShellAsync();
        // Signing out brings back the SignInHost, whose flow starts the device-code sign-in.
        await till.Window!.ForgetMeAndSignOutAsync();
        var flow = till.Window.GetLogicalDescendants().OfType<SignInHost>().Single().Flow;
        var shown = new TaskCompletionSource();
        // shown completes once the flow reaches the Device step. TrySetResult keeps later Changed
        // events from throwing on the already completed task.
        flow.Changed += () => { if (flow.Step == SignInStep.Device) shown.TrySetResult(); };
        // The polling task is kept unawaited; it ends only after the code is approved through the
        // verification URI.
        var polling = flow.StartDeviceAsync("self");
        await shown.Task;
        // The approval is posted as a form to the flow's verification URI, carrying its user code,
        // an email and loc-1, as a person would on that page.
        using var http = new HttpClient();
        (await http.PostAsync(flow.Device!.VerificationUri, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["user_code"] = flow.Device.UserCode, ["email"] = "waiter@example.test", ["location"] = "loc-1",
        }))).EnsureSuccessStatusCode();
        // Polling finishes once the cloud reports the code approved, and the till signs in.
        await polling;

        // The ticket's place is the cloud's loc-1 (its currency and delivery), not a bare id set before the locations were read.
        for (var i = 0; i < 400 && till.Window.Shell?.Session.Controller.Taking.Value.Location?.Currency != "RUB"; i++) await Task.Delay(20);
        // The wait above allows up to 400 × 20 ms. If the shell or its location is still null, the
        // comparison with "RUB" fails here.
        Assert.Equal("RUB", till.Window.Shell?.Session.Controller.Taking.Value.Location?.Currency);
    }

    [AvaloniaFact]
    public async Task BrowserSignInTellsTheCloudTheTillRunsOnLinux()
    {
        await using var till = await SignedIn.StartAsync("browser");
        // The log keeps its lines so the sign-in page address it records can be checked.
        var log = new NullLog();
        // AuthServices is built apart from the till. AuthContour maps only its env var name to the
        // test cloud's URL and returns null for every other name.
        var auth = new AuthServices(new FileSecretStore(Path.Combine(till.Dir, "secrets.json"), log),
            new AuthContour(till.Dir, n => n == AuthContour.EnvVar ? till.Url : null), Path.Combine(till.Dir, "cache"), log)
        {
            Social = new SocialAppConfig("garvora-pos", "garvora-pos"),
        };

        // No browser here: the page it would open is in the log.
        new SignInHost(auth, _ => Task.CompletedTask).Flow.StartSocial();
        // The logged address must carry both the social auth path and platform=linux.
        Assert.Contains(log.Lines, l => l.Contains("/auth/social?") && l.Contains("platform=linux"));
    }
}
