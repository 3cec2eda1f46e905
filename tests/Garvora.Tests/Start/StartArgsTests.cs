/*
 * Tests how the till's start arguments reach its window. Window builds a PosWindow the way PosApp
 * does: app layout, error telemetry, a file secret store and UI preferences all sit under the
 * signed-in till's directory, and the --location value goes into the window's prefs. One test
 * opens a window with --location and checks the shift's location. It then opens a second window
 * with --sign-out and checks that it comes up on sign-in with no shell. The smoke test attaches
 * PosSmoke to a proxy lifetime, pumps the UI dispatcher until the proxy records an exit code, then
 * reads the picture and JSON report from the smoke directory.
 */
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Garvora.Core.Platform;
using Garvora.Core.Telemetry;
using Garvora.Platform.Linux;
using Garvora.Platform.Linux.Secrets;
using Garvora.Pos.App;
using Garvora.Pos.App.Screens;
using Garvora.UI.Preferences;
using Xunit;
using static Garvora.Tests.Checkout.SheetUi;

namespace Garvora.Tests.Start;

/// <summary>The start arguments as PosApp hands them to the till's window: --sign-out, --location ID and --smoke DIR.</summary>
public sealed class StartArgsTests
{
    /// <summary>The till's window built as PosApp builds it from <paramref name="args"/>, not yet shown.</summary>
    private static PosWindow Window(SignedIn till, params string[] args)
    {
        var layout = new LinuxAppLayout("pos", new AppDataLayout(Path.Combine(till.Dir, "pos")), Path.Combine(till.Dir, "pos-cache"));
        var telemetry = new ErrorTelemetry(LinuxTelemetry.Options(layout, Garvora.Pos.App.Program.Version, () => till.Auth.Sessions.Brand),
            ErrorTelemetry.HttpSender(new HttpClient()), till.Log);
        // The first PosOptions flag is true only when "--sign-out" is one of the args; the second
        // is always false here.
        var window = new PosWindow(till.Auth, layout, new FileSecretStore(Path.Combine(till.Dir, "bridge.json"), NullLog.Instance),
            new UiPreferencesStore(Path.Combine(till.Dir, "ui-preferences.json"), new UiPreferences(ThemeChoice.System, UiDensity.Comfortable, null)),
            telemetry, till.Log, new PosOptions(args.Contains("--sign-out"), false));
        // A location is applied only when ArgValue returns a non-empty string. With no --location,
        // or an empty one, the saved ShiftLocationId stays as it was. The value is written before
        // any caller shows the window.
        if (Garvora.Pos.App.Program.ArgValue(args, Garvora.Pos.App.Program.LocationArg) is { Length: > 0 } location) window.Prefs.ShiftLocationId = location;
        return window;
    }

    [AvaloniaFact]
    public async Task SignOutArgSignsOutBeforeTheWindowOpensAndLocationArgPicksTheShiftLocation()
    {
        await using var till = await SignedIn.StartAsync("start-args");
        // A manager sees every location of the owner, who has a second one (seeded): --location picks it for the shift.
        await till.SignInAsync("manager@example.test");

        var window = Window(till, "--location", "loc-2");
        window.Show();
        var shell = await UntilAsync(() => window.Shell, "оболочка не открылась");
        // UntilAsync first waits for the shell, then for a location on the taking state, and
        // returns it once non-null.
        Assert.Equal("loc-2", (await UntilAsync(() => shell.Session.Controller.Taking.Value.Location, "нет точки")).Id);
        window.Close();

        // This window has no --location, so its prefs keep what the first run left; --sign-out
        // alone must bring up sign-in.
        var again = Window(till, "--sign-out");
        again.Show();
        await UntilAsync(() => again.GetLogicalDescendants().OfType<SignInHost>().Any(), "вход не показан");
        // Shell stays null: the signed-out window holds only the sign-in host.
        Assert.Null(again.Shell);
        Assert.False(await till.Auth.Sessions.IsSignedInAsync());
        again.Close();
    }

    [AvaloniaFact]
    public async Task SmokeArgWritesTheWindowPictureAndItsReportThenExitsWithZero()
    {
        await using var till = await SignedIn.StartAsync("smoke");
        await till.SignInAsync();
        var dir = Path.Combine(till.Dir, "smoke");
        // The same args go to Window and to PosSmoke.Attach, and the smoke directory is read back
        // through ArgValue with PosSmoke.Arg.
        string[] args = ["--smoke", dir];
        var window = Window(till, args);
        // Both values are the same object: life is typed as the desktop lifetime PosSmoke shuts
        // down, and seen is typed as Lifetime so the test can read Code.
        var (life, seen) = Lifetime.Create();
        PosSmoke.Attach(window, life, Garvora.Pos.App.Program.ArgValue(args, PosSmoke.Arg)!, args);
        window.Show();

        // An exit code other than 0, or no shutdown within 8 s, fails the test.
        Assert.Equal(0, await ExitAsync(seen, TimeSpan.FromSeconds(8)));
        Assert.True(new FileInfo(Path.Combine(dir, "window.png")).Length > 0);
        var report = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "report.json")))!;
        Assert.Equal(("pos", Garvora.Pos.App.Program.Version), ((string?)report["app"], (string?)report["version"]));
        Assert.True((double)report["window"]!["width"]! > 0);
        window.Close();
    }

    private static async Task<int> ExitAsync(Lifetime life, TimeSpan limit)
    {
        // Polls every 20 ms and runs queued UI dispatcher jobs on each pass, so the smoke run's UI
        // work advances while the test waits. It returns the first code recorded and throws
        // TimeoutException once the limit has passed.
        for (var at = DateTime.UtcNow; DateTime.UtcNow - at < limit; await Task.Delay(20))
        {
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            if (life.Code is { } code) return code;
        }
        throw new TimeoutException("проверочный запуск не завершился");
    }

    /// <summary>The desktop lifetime the smoke run shuts down (Avalonia lets no class implement it, a proxy stands in):
    /// it keeps the exit code.</summary>
    public class Lifetime : System.Reflection.DispatchProxy
    {
        public int? Code { get; private set; }

        public static (IClassicDesktopStyleApplicationLifetime Life, Lifetime Seen) Create()
        {
            var life = Create<IClassicDesktopStyleApplicationLifetime, Lifetime>();
            // DispatchProxy.Create returns the interface type, so the cast goes through object to
            // reach the Lifetime instance behind it.
            return (life, (Lifetime)(object)life);
        }

        protected override object? Invoke(System.Reflection.MethodInfo? method, object?[]? args)
        {
            // ??= keeps the first shutdown's code, and later Shutdown or TryShutdown calls do not
            // overwrite it. The first argument is read as the int exit code.
            if (method?.Name is "Shutdown" or "TryShutdown") Code ??= (int)args![0]!;
            // Any bool-returning member, TryShutdown among them, answers true; every other call
            // returns null.
            return method?.ReturnType == typeof(bool) ? true : null;
        }
    }
}
