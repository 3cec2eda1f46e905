using Garvora.Auth;
using Garvora.Auth.Screens;
using Garvora.CloudStub;
using Garvora.Core.Platform;
using Garvora.Core.Staff;
using Garvora.Core.Telemetry;
using Garvora.Platform.Linux;
using Garvora.Platform.Linux.Secrets;
using Garvora.Pos;
using Garvora.Pos.App;
using Garvora.Pos.App.Screens;
using Garvora.Pos.App.Session;
using Garvora.Sync;
using Garvora.UI.Preferences;
using Microsoft.AspNetCore.Builder;

namespace Garvora.Tests;

/// <summary>Общая подготовка тестов: облачная заглушка в процессе на свободном порту loopback, касса,
/// вошедшая своим SignInFlow (одноразовый код — последняя строка {data}/cloud/cloud.log), сеанс кассы,
/// запущенный как его запускает PosWindow, и окно кассы с оболочкой в headless-режиме.</summary>
internal sealed class SignedIn : IAsyncDisposable
{
    private readonly string[] _cloudArgs;
    private bool _cloudDown;
    private (bool Set, string? Was) _localBridgePort;

    private SignedIn(string dir, string[] cloudArgs)
    {
        Dir = dir;
        _cloudArgs = cloudArgs;
    }

    public string Dir { get; }
    public WebApplication Cloud { get; private set; } = null!;
    public string Url { get; private set; } = null!;
    /// <summary>Журнал сеанса и окна кассы.</summary>
    public NullLog Log { get; } = new();
    /// <summary>Вход кассы последнего <see cref="SignInAsync"/>.</summary>
    public AuthServices Auth { get; private set; } = null!;
    public PosSession? Session { get; private set; }
    public PosWindow? Window { get; private set; }

    /// <summary>Заглушка облака с данными в новой временной папке; <paramref name="cloudArgs"/> — её доп. ключи.</summary>
    public static async Task<SignedIn> StartAsync(string name, params string[] cloudArgs)
    {
        var till = new SignedIn(Directory.CreateTempSubdirectory($"garvora-{name}-").FullName, cloudArgs);
        await till.StartCloudAsync(0);
        return till;
    }

    /// <summary>Заглушка облака на порту <paramref name="port"/> (0 — свободный); после остановки — снова на прежнем.</summary>
    public async Task StartCloudAsync(int port)
    {
        Cloud = CloudServer.Build(["--port", port.ToString(), "--data", Path.Combine(Dir, "cloud"), .. _cloudArgs]);
        await Cloud.StartAsync();
        Url = Cloud.Urls.Single();
        _cloudDown = false;
    }

    /// <summary>Облако пропадает: заглушка останавливается, её адрес остаётся за кассой.</summary>
    public async Task StopCloudAsync()
    {
        _cloudDown = true;
        await Cloud.DisposeAsync();
    }

    /// <summary>Облако возвращается на тот же адрес.</summary>
    public Task RestartCloudAsync() => StartCloudAsync(new Uri(Url).Port);

    /// <summary>Службы входа кассы в папке <paramref name="till"/> теста, направленные на заглушку настройкой.</summary>
    public AuthServices Till(string till = "")
    {
        var dir = Path.Combine(Dir, till);
        return new AuthServices(new FileSecretStore(Path.Combine(dir, "secrets.json"), NullLog.Instance),
            new AuthContour(dir, n => n == AuthContour.EnvVar ? Url : null), Path.Combine(dir, "cache"), NullLog.Instance);
    }

    /// <summary>Последний одноразовый код, напечатанный заглушкой.</summary>
    public string Code() => File.ReadLines(Path.Combine(Dir, "cloud", "cloud.log")).Last().Split(": ").Last();

    /// <summary>Вход по e-mail и коду через SignInFlow экрана входа кассы.</summary>
    public async Task<AuthServices> SignInAsync(string email = "cashier@example.test", string till = "")
    {
        var auth = Till(till);
        var flow = new SignInFlow(new AuthServicesSignInBackend(auth, "linux", null), SignInHost.Options);
        await flow.SendCodeAsync(email);
        await flow.VerifyCodeAsync(Code());
        if (flow.Error is { } error)
        {
            throw new InvalidOperationException(error);
        }
        return Auth = auth;
    }

    /// <summary>API персонала над входом (по умолчанию — последним).</summary>
    public StaffApi Staff(AuthServices? auth = null)
    {
        auth ??= Auth;
        return new StaffApi(auth.Http, async ct => (await auth.Sessions.BrandAsync(ct)).ApiBase, ct => auth.Sessions.CurrentIdTokenAsync(ct));
    }

    /// <summary>Сеанс кассы, запущенный как в PosWindow.ShowCurrentAsync: StartLocalAsync, затем StartNetworkAsync.</summary>
    public async Task<PosSession> SessionAsync()
    {
        var layout = new AppDataLayout(Path.Combine(Dir, "pos"));
        var prefs = new PosPrefs(Path.Combine(layout.Root, "pos-prefs.json"), new FileSecretStore(Path.Combine(Dir, "bridge.json"), NullLog.Instance));
        Auth.UsePerAccountCache();
        prefs.Account = () => Auth.Sessions.CacheAccountKey;
        // Управляющий видит обе точки владельца: смена — на первой, как её выбрал бы кассир.
        prefs.ShiftLocationId ??= "loc-1";
        Session = new PosSession(Auth, layout, prefs, new PosBridge(prefs, SyncRuntime.LoadInstallationId(layout)), Log);
        await Session.StartLocalAsync();
        await Session.StartNetworkAsync();
        return Session;
    }

    /// <summary>Окно кассы, собранное как в PosApp и показанное headless (тест — [AvaloniaFact]): окно само
    /// восстанавливает вход, запускает сеанс и открывает оболочку кассы.</summary>
    public async Task<PosShell> ShellAsync()
    {
        var layout = new LinuxAppLayout("pos", new AppDataLayout(Path.Combine(Dir, "pos")), Path.Combine(Dir, "pos-cache"));
        var auth = Auth;
        var telemetry = new ErrorTelemetry(LinuxTelemetry.Options(layout, Garvora.Pos.App.Program.Version, () => auth.Sessions.Brand),
            ErrorTelemetry.HttpSender(new HttpClient()), Log);
        Window = new PosWindow(auth, layout, new FileSecretStore(Path.Combine(Dir, "bridge.json"), NullLog.Instance),
            new UiPreferencesStore(Path.Combine(Dir, "ui-preferences.json"), new UiPreferences(ThemeChoice.System, UiDensity.Comfortable, null)),
            telemetry, Log, new PosOptions(false, false));
        Window.Prefs.ShiftLocationId ??= "loc-1";
        Window.Show();
        for (var i = 0; Window.Shell is null; i++)
        {
            if (i > 500)
            {
                throw new TimeoutException("оболочка кассы не открылась");
            }
            await Task.Delay(10);
        }
        return Window.Shell;
    }

    /// <summary>Сеанс получает заглушку локального моста, как касса находит мост: GARVORA_BRIDGE_LOCAL_PORT называет её
    /// порт, пока касса теста не закрыта, и поздняя проверка моста оболочкой его не снимает.</summary>
    public void HandLocalBridge(PosSession session, BridgeStandIn.BridgeStandIn bridge)
    {
        if (!_localBridgePort.Set)
        {
            _localBridgePort = (true, Environment.GetEnvironmentVariable("GARVORA_BRIDGE_LOCAL_PORT"));
        }
        Environment.SetEnvironmentVariable("GARVORA_BRIDGE_LOCAL_PORT", bridge.LocalPort.ToString());
        session.Bridge.LocalPort.Value = bridge.LocalPort;
    }

    public async ValueTask DisposeAsync()
    {
        if (_localBridgePort.Set)
        {
            Environment.SetEnvironmentVariable("GARVORA_BRIDGE_LOCAL_PORT", _localBridgePort.Was);
        }
        if (Window is { } window)
        {
            // The window ends its session as it closes, through awaits that need this test's dispatcher, which stops with
            // the test: ended here first, or the session's timers and the closed shell's views live on for the rest of the
            // run and draw on the later tests' threads.
            await window.EndSessionAsync();
            window.Close();
        }
        if (Session is not null)
        {
            await Session.DisposeAsync();
        }
        if (!_cloudDown)
        {
            await Cloud.DisposeAsync();
        }
        TestDirs.Remove(Dir);
    }
}
