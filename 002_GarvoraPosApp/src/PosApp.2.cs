/*
 * Starts the POS desktop app on Linux. Main answers --version on its own, then starts the shared
 * desktop shell; when the shell returns null it prints the outcome of handing off to the first
 * instance and exits with that code. Otherwise it can register URL schemes and then runs Avalonia.
 * PosApp.Initialize loads saved UI preferences and the language before installing the theme.
 * OnFrameworkInitializationCompleted reuses Program.Shell, wires the file log, auth, error
 * telemetry and secret stores, then attaches the main window. FileLog and StderrLog are the two
 * ICoreLog sinks, and DispatcherCompat maps WPF-style BeginInvoke onto Avalonia's Post.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Garvora.Auth;
using Garvora.Auth.Social;
using Garvora.Auth.UI;
using Garvora.Core.Platform;
using Garvora.Core.Support;
using Garvora.Core.Telemetry;
using Garvora.Platform.Linux;
using Garvora.Platform.Linux.Desktop;
using Garvora.Platform.Linux.Secrets;
using Garvora.Platform.Linux.Protocol;
using Garvora.Pos.App.Platform;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Sync.Autonomy;
using Garvora.UI.Localization;
using Garvora.UI.Preferences;
using Garvora.UI.Theme;
using Avalonia.Logging;
using AssetLoader = Avalonia.Platform.AssetLoader;

namespace Garvora.Pos.App;

/// <summary>
/// Десктоп POS нативный: общая Linux-оболочка обеспечивает единственный экземпляр,
/// доставку ссылок `cenalypos://` и запуск свёрнутым.
/// </summary>
public static class Program
{
    public const string App = "pos";
    public const string RegisterProtocolArg = "--register-protocol";
    public const string LocationArg = "--location";

    /// <summary>
    /// Set by Main before Avalonia starts, and read by OnFrameworkInitializationCompleted so the
    /// same shell instance is reused instead of starting a second one.
    /// </summary>
    public static LinuxDesktopShell? Shell { get; set; }

    /// <summary>Социальный вход: идентификатор клиента и схема возврата.</summary>
    public static readonly SocialAppConfig Social = new("win-pos", "cenalypos");

    /// <summary>
    /// Binary is reused as the scheme handler name and as the X11 window class, and Schemes lists
    /// both the app scheme and the social-login return scheme.
    /// </summary>
    public static readonly LinuxAppIdentity Identity = new(
        App: App,
        Category: "pos",
        Binary: "garvora-pos",
        DisplayName: "Garvora POS",
        Schemes: new[] { "garvora-pos", Social.Scheme });

    public static string Version { get; } = ReadVersion();

    [STAThread]
    public static int Main(string[] args)
    {
        // Checked before the shell starts, so printing the version never takes part in the
        // single-instance handshake.
        if (args.Contains("--version"))
        {
            Console.WriteLine(Version);
            return 0;
        }

        // Under --smoke the shell is started with relaunchable set to false; exitCode is only
        // meaningful when the result is null.
        Shell = LinuxDesktopShell.Start(
            Identity, args, StderrLog.Instance, out int exitCode, relaunchable: !args.Contains("--smoke"));
        if (Shell is null)
        {
            // A null shell with exit code 0 means the arguments were handed to the running
            // instance; any other code means that instance did not answer.
            Console.WriteLine(exitCode == 0 ? "garvora-pos: передано первому экземпляру" : "garvora-pos: первый экземпляр не ответил");
            return exitCode;
        }

        // The shell is disposed only after the Avalonia lifetime returns, so it stays alive for
        // the whole UI session.
        using (Shell)
        {
            if (args.Contains(RegisterProtocolArg))
            {
                RegisterProtocol();
            }

            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
    }

    /// <summary>
    /// Опт-ин `--register-protocol`: регистрирует обработчик схем для текущего пользователя,
    /// после чего ссылка доставляется в запущенный экземпляр. Выполняется только по флагу,
    /// а не при каждом старте.
    /// </summary>
    private static void RegisterProtocol()
    {
        string exe = Environment.ProcessPath ?? throw new InvalidOperationException("нет пути процесса");
        // When run as `dotnet app.dll`, ProcessPath is the dotnet host. For example
        // `/usr/bin/dotnet` yields the name "dotnet", so the assembly path is passed as a prefix
        // argument; a native binary gets null.
        IReadOnlyList<string>? prefix =
            Path.GetFileNameWithoutExtension(exe) == "dotnet"
                ? new[] { typeof(Program).Assembly.Location } // `dotnet <dll>`: ярлык пере-экзекутит хост
                : null;
        string outcome = LinuxProtocol.RegisterUser(
            Identity.Binary, Identity.DisplayName, exe, Identity.Schemes, Environment.GetEnvironmentVariable, StderrLog.Instance, prefix);
        Console.WriteLine("garvora-pos: обработчик схем — " + outcome);
    }

    /// <summary>
    /// Builder общей оболочки: платформа X11 с общим именем класса окна, шрифт Inter,
    /// журнал Avalonia в трассировку.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<PosApp>()
            .UsePlatformDetect()
            .With(new X11PlatformOptions { WmClass = Identity.Binary })
            .WithInterFont()
            .LogToTrace(LogEventLevel.Warning);
    }

    /// <summary>Значение флага `--flag значение`; без значения — null.</summary>
    public static string? ArgValue(IReadOnlyList<string> args, string name)
    {
        // Stops one short of the end, so a flag in the last position has no value and yields null.
        // The first match wins: ["--lang","de","--lang","fr"] gives "de".
        for (int i = 0; i + 1 < args.Count; i++)
        {
            if (args[i] == name)
            {
                return args[i + 1];
            }
        }

        return null;
    }

    private static string ReadVersion()
    {
        Version? version = typeof(Program).Assembly.GetName().Version;
        return version is null ? "1.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
    }
}

public sealed record PosOptions(bool SignOutFirst, bool StartMinimized);

public sealed class PosApp : Application
{
    private UiPreferencesStore? _prefsStore;

    public override void Initialize()
    {
        // Если у lifetime ещё нет аргументов, берём аргументы процесса.
        string[] currentArgs = (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Args ?? Environment.GetCommandLineArgs();
        LinuxAppLayout layout = LinuxAppPaths.For(Program.App);
        // The folder must exist before the preferences store writes its JSON file into it.
        Directory.CreateDirectory(layout.Data.Root);
        _prefsStore = new UiPreferencesStore(
            Path.Combine(layout.Data.Root, "ui-preferences.json"),
            new UiPreferences(ThemeChoice.System, UiDensity.Comfortable, null));

        UiPreferences prefs = _prefsStore.Load();
        // A --lang argument takes precedence over the saved language. The saved preferences are
        // not changed; only the copy passed to the theme carries the resolved value.
        string? languageOverride = Program.ArgValue(currentArgs, "--lang") ?? prefs.Language;
        if (languageOverride is not null)
        {
            GarvoraLanguage.SetOverride(languageOverride);
        }

        GarvoraTheme.Install(this, prefs with { Language = languageOverride }, GarvoraPalette.GridinIndigo);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            string[] currentArgs = desktop.Args ?? Array.Empty<string>();
            // If Main did not set Program.Shell, a shell is started here. A null result at this
            // point throws, because there is no Main to exit with a forwarding code.
            LinuxDesktopShell shell = Program.Shell ?? LinuxDesktopShell.Start(
                Program.Identity, currentArgs, StderrLog.Instance, out int exitCode) ?? throw new InvalidOperationException("второй экземпляр в хосте приложения");
            Program.Shell = shell;
            LinuxAppLayout layout = shell.Layout;

            // Файловый журнал создаётся первым: его получает уже GarvoraAuthApp.Create.
            FileLog log = new(Path.Combine(layout.Data.Root, "pos.log"));
            (AuthServices auth, SecretBackend backend) =
                GarvoraAuthApp.Create(layout, Program.Social, log);

            // The brand is read through a lambda, so telemetry uses the session brand current at
            // send time rather than the one at startup.
            var telemetry = new ErrorTelemetry(
                LinuxTelemetry.Options(
                    layout, Program.Version,
                    () => auth.Sessions.Brand),
                ErrorTelemetry.HttpSender(new HttpClient { Timeout = TimeSpan.FromSeconds(20) }),
                logger: log);
            telemetry.InstallGlobalHandlers();
            // Pending reports are sent in the background; startup does not wait for them.
            _ = telemetry.SendPendingAsync();
            Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
            {
                telemetry.Capture(e.Exception, "avalonia.dispatcher");
                log.Error("dispatcher", "необработанное исключение интерфейса", e.Exception);
                // Marking the exception handled keeps the UI thread running after it has been
                // recorded in telemetry and the log.
                e.Handled = true;
            };

            // Ключи станции для автономной работы и хранилище моста — отдельные профили
            // общего Linux-хранилища секретов (pos-station/pos-bridge).
            (ISecretStore stationSecrets, _) = LinuxSecrets.Open(layout with { App = "pos-station" }, log);
            // A factory is stored in a static, so each use creates new station keys over the same
            // opened store.
            PosAutonomy.KeyStore = () => new LinuxStationKeys(stationSecrets);
            (ISecretStore bridgeSecrets, _) = LinuxSecrets.Open(layout with { App = "pos-bridge" }, log);

            log.Info("start", $"v{Program.Version} channel={LinuxInstall.Current(Program.App)} lang={GarvoraLanguage.Current} secrets={backend} " +
                $"primary={shell.Relay?.IsPrimary ?? true}");

            var options = new PosOptions(
                SignOutFirst: currentArgs.Contains("--sign-out"),
                StartMinimized: shell.Launch.FromAutostart);

            var window = new PosWindow(auth, layout, bridgeSecrets, _prefsStore, telemetry, log, options);
            // An empty --location value is ignored, so the saved shift location stays.
            if (Program.ArgValue(currentArgs, "--location") is { Length: > 0 } locationId)
            {
                window.Prefs.ShiftLocationId = locationId;
            }

            shell.Attach(this, desktop, window, Icon(),
                new LinuxShellTexts { Open = PosAppStrings.AppAppTitle });
            // The launch handler is subscribed after Attach.
            shell.Launched += window.OnLaunch;

            string? smoke = Program.ArgValue(currentArgs, "--smoke");
            if (smoke is not null)
            {
                PosSmoke.Attach(window, desktop, smoke, currentArgs);
            }

            // The window is handed to the shell above, and only then set as the lifetime's main
            // window.
            desktop.MainWindow = window;
        }
        base.OnFrameworkInitializationCompleted();
    }

    internal static Avalonia.Media.Imaging.Bitmap Icon()
    {
        try
        {
            using Stream stream = AssetLoader.Open(new Uri("avares://garvora-pos/Assets/icon.png"));
            return new Avalonia.Media.Imaging.Bitmap(stream);
        }
        catch (Exception ex) when (ex is FileNotFoundException or InvalidOperationException)
        {
            // Без ресурса значка рисуется запасная плитка.
            return Fallback();
        }
    }

    private static Avalonia.Media.Imaging.Bitmap Fallback()
    {
        var tile = new Avalonia.Controls.Border
        {
            Width = 64, Height = 64, CornerRadius = new Avalonia.CornerRadius(14),
            Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(5, 150, 105)),
            Child = new Avalonia.Controls.TextBlock
            {
                Text = "P", FontSize = 40, FontWeight = Avalonia.Media.FontWeight.Bold,
                Foreground = Avalonia.Media.Brushes.White,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            },
        };
        // Measure and Arrange give the detached control a 64×64 layout; without them it has no
        // size and Render draws nothing.
        tile.Measure(new Avalonia.Size(64, 64));
        tile.Arrange(new Avalonia.Rect(0, 0, 64, 64));
        // At 96 DPI one logical unit is one pixel, so the 64-unit tile fills the 64×64 bitmap
        // exactly.
        var bmp = new Avalonia.Media.Imaging.RenderTargetBitmap(new Avalonia.PixelSize(64, 64), new Avalonia.Vector(96, 96));
        bmp.Render(tile);
        return bmp;
    }
}

/// <summary>Файловый журнал POS: строки дописываются в один файл под блокировкой.</summary>
public sealed class FileLog : ICoreLog
{
    private readonly string _path;
    private readonly Lock _lock;

    public FileLog(string path)
    {
        _path = path;
        _lock = new Lock();
    }

    public void Write(CoreLogLevel level, string category, string message, Exception? error = null)
    {
        // Example line: a timestamp with offset, then "Error [dispatcher] message —
        // InvalidOperationException: text". Only the exception type and message are written, not
        // the stack trace.
        string line = $"{DateTimeOffset.Now:O} {level} [{category}] {message}" +
            (error is null ? "" : " — " + error.GetType().Name + ": " + error.Message) + Environment.NewLine;
        // The lock serializes appends from different threads, so lines from concurrent writers do
        // not interleave within the file.
        lock (_lock)
        {
            try
            {
                File.AppendAllText(_path, line);
            }
            catch (IOException)
            {
            }
        }
    }
}

/// <summary>Журнал запуска до сборки хранилища данных: только в stderr.</summary>
internal sealed class StderrLog : ICoreLog
{
    /// <summary>
    /// A shared stateless instance, used by Main and RegisterProtocol before the data folder is
    /// known.
    /// </summary>
    public static readonly StderrLog Instance = new();

    public void Write(CoreLogLevel level, string category, string message, Exception? error = null)
    {
        TextWriter writer = Console.Error;
        // Unlike FileLog it writes no timestamp and no exception type, only the message.
        writer.WriteLine($"[{level}] {category}: {message}{(error is null ? "" : " — " + error.Message)}");
    }
}

/// <summary>Алиасы диспетчера в стиле WPF-компонента (`BeginInvoke`).</summary>
public static class DispatcherCompat
{
    public static void BeginInvoke(this Avalonia.Threading.Dispatcher dispatcher, Action action)
        => dispatcher.Post(action);

    /// <summary>
    /// The returned task is not awaited: the posted work ends when the delegate returns its task,
    /// and the rest of the async work runs later on its own.
    /// </summary>
    public static void BeginInvoke(this Avalonia.Threading.Dispatcher dispatcher, Func<System.Threading.Tasks.Task> action)
        => dispatcher.Post(() => action());

    /// <summary>
    /// The priority overloads pass priority through to Post; the others use Post's default
    /// priority.
    /// </summary>
    public static void BeginInvoke(this Avalonia.Threading.Dispatcher dispatcher,
                                   Avalonia.Threading.DispatcherPriority priority, Action action)
        => dispatcher.Post(action, priority);

    public static void BeginInvoke(this Avalonia.Threading.Dispatcher dispatcher,
                                   Avalonia.Threading.DispatcherPriority priority, Func<System.Threading.Tasks.Task> action)
        => dispatcher.Post(() => action(), priority);
}
