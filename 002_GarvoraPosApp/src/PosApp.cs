/*
 * Starts the POS desktop application. Initialize runs first: it loads UI preferences from the
 * "pos" data directory, picks the language (a --lang argument wins over the saved one) and
 * installs the theme. OnFrameworkInitializationCompleted builds everything else, in this order:
 * the desktop shell, the file-backed diagnostic log, auth, telemetry, device logs, the two secret
 * stores and then the main window. Resources, the shell and an optional smoke scenario are
 * attached to that window before it becomes the main window. The preference store and theme from
 * Initialize are reused by the window, so Initialize must run first.
 */
using System;
using System.IO;
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Media.Imaging;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Controls.Primitives;
using Garvora.Auth;
using Garvora.Auth.UI;
using Garvora.Core.Telemetry;
using Garvora.Core.SupportDiag;
using Garvora.Core.Support;
using Garvora.Platform.Linux.Desktop;
using Garvora.Pos.App.Ui;
using Garvora.Platform.Linux;
using Garvora.Platform.Linux.Notifications;
using Garvora.Platform.Linux.Protocol;
using Garvora.Platform.Linux.Resources;
using Garvora.Platform.Linux.Secrets;
using Garvora.Core.Platform;
using Garvora.Pos.App.Platform;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Sync;
using Garvora.Sync.Autonomy;
using Garvora.UI.Preferences;
using Garvora.UI.Localization;
using Garvora.UI.Theme;
using Tmds.DBus.Protocol;

namespace Garvora.Pos.App;

public sealed class PosApp : Application
{
    /// <summary>
    /// Created in Initialize and dereferenced with ! when the window is built, so it must already
    /// be set by then.
    /// </summary>
    private UiPreferencesStore? _prefsStore;
    private PosAppTheme? _theme;

    public override void Initialize()
    {
        var lifetime = ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        // Without a desktop lifetime this falls back to the process arguments, whose first element
        // is the executable path.
        var args = lifetime?.Args ?? System.Environment.GetCommandLineArgs();
        var layout = LinuxAppPaths.For("pos");
        // The directory must exist before the preference store and theme read or write files under
        // it.
        Directory.CreateDirectory(layout.Data.Root);

        // These defaults are the system theme, comfortable density and no fixed language.
        _prefsStore = new UiPreferencesStore(Path.Combine(layout.Data.Root, "ui-preferences.json"),
            new UiPreferences(ThemeChoice.System, UiDensity.Comfortable, null));
        var prefs = _prefsStore.Load();
        // If neither --lang nor a saved language is present, no override is set.
        var languageArg = Program.ArgValue(args, "--lang") ?? prefs.Language;
        if (languageArg is not null)
            GarvoraLanguage.SetOverride(languageArg);
        // Reloads before saving, so only Language changes and the other fields keep their current
        // on-disk values.
        GarvoraLanguage.Persist = code => _prefsStore.Save(_prefsStore.Load() with { Language = code });

        // Installs with the resolved language, which may be the --lang value rather than the saved
        // one.
        GarvoraTheme.Install(this, prefs with { Language = languageArg });

        _theme = new PosAppTheme(layout.Data.Root);
        _theme.Apply();
    }

    // ============================================================
    // Главное окно поверх оболочки хоста
    // ============================================================

    public override void OnFrameworkInitializationCompleted()
    {
        // Under any other lifetime no window or services are built; only the base call runs.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            // Unlike Initialize, missing arguments here become an empty array.
            var args = lifetime.Args ?? Array.Empty<string>();
            // Reuses an already started shell; a null result from Start means another instance
            // owns the host, which throws.
            var shell = Program.Shell ?? LinuxDesktopShell.Start(Program.Identity, args, StderrLog.Instance, out _)
                ?? throw new InvalidOperationException("второй экземпляр в хосте приложения");
            Program.Shell = shell;

            // журнал диагностики — в init приложения, не в хосте: хост
            // остаётся общим фреймворком и про Garvora.Core не знает.
            DiagJournal.Enable();
            // pos.log is the same path handed to DeviceLogs below, so both work on one file.
            var log = new DiagJournalLog(new FileLog(Path.Combine(shell.Layout.Data.Root, "pos.log")));
            var (auth, authStore) = GarvoraAuthApp.Create(shell.Layout, Program.Social, log);
            // The brand is read through a lambda, so it reflects the current auth session when a
            // report is built; sends time out after 20 seconds.
            var telemetry = new ErrorTelemetry(LinuxTelemetry.Options(
                shell.Layout, Program.Version, () => auth.Sessions.Brand),
                ErrorTelemetry.HttpSender(new HttpClient { Timeout = TimeSpan.FromSeconds(20) }), log: log);
            telemetry.InstallGlobalHandlers();
            // Fire-and-forget: pending reports are sent in the background while startup continues.
            _ = telemetry.SendPendingAsync();

            var deviceLogs = new DeviceLogs(telemetry, Path.Combine(shell.Layout.Data.Root, "pos.log"),
                Path.Combine(shell.Layout.Data.Root, "telemetry"), log: log);
            deviceLogs.Resume();

            // Marking the exception handled keeps the UI loop running after it is reported and
            // logged.
            Dispatcher.UIThread.UnhandledException += (_, e) =>
            {
                telemetry.Capture(e.Exception, "avalonia.dispatcher");
                log.Error("dispatcher", "необработанное исключение интерфейса", e.Exception);
                e.Handled = true;
            };

            // Station keys and bridge secrets live in separate stores, keyed by app names
            // "pos-station" and "pos-bridge". Each KeyStore call wraps the same station store in a
            // new object.
            var (stationSecrets, _) = LinuxSecrets.Open(shell.Layout with { App = "pos-station" }, log);
            PosAutonomy.KeyStore = () => new LinuxStationKeys(stationSecrets);
            var (bridgeSecrets, bridgeBackend) = LinuxSecrets.Open(shell.Layout with { App = "pos-bridge" }, log);
            // Without a relay the process reports itself as primary.
            log.Info("start", $"v{Program.Version} channel={LinuxInstall.Current("pos")} lang={GarvoraLanguage.Current} secrets={authStore} " +
                              $"primary={shell.Relay?.IsPrimary ?? true}");
            var options = new PosOptions(args.Contains("--sign-out"), shell.Launch.FromAutostart);

            PosSession.SafeViewAtLaunch = Garvora.Pos.Design.Session.PosDesignSafeView.InArgs(args);
            if (PosSession.SafeViewAtLaunch)
                log.Info("pos.design", Design.Shell.PosDesignShellRules.SafeViewLog(true, "arg"));

            // The theme was created before this log existed, so its logger is attached only now.
            if (_theme is not null)
                _theme.Log = log;
            var window = new PosWindow(auth, shell.Layout, bridgeSecrets, _prefsStore!, telemetry, log, options, _theme)
            {
                DeviceLogs = deviceLogs,
            };

            // A null result means no resources: nothing is attached and no stop hook is registered
            // on exit.
            var resources = PosResources.Start(shell.Layout.Cache, log, System.Environment.GetEnvironmentVariable, Address.System);
            if (resources is not null)
            {
                PosResources.Attach(window, resources, System.Environment.GetEnvironmentVariable);
                lifetime.Exit += (_, _) => PosResources.Stop();
            }
            PosUiDiag.Attach(window);

            // An empty --location value is ignored.
            if (Program.ArgValue(args, "--location") is { Length: > 0 } location)
                window.Prefs.ShiftLocationId = location;
            shell.QuitAllowed = window.Workstation.QuitAllowed;

            shell.Attach(this, lifetime, window, Icon(), new LinuxShellTexts
            {
                Open = PosAppStrings.AppAppTitle,
            });
            shell.Launched += window.OnLaunch;

            // The smoke scenario is attached only when --smoke is given.
            var smokeScenario = Program.ArgValue(args, "--smoke");
            if (smokeScenario is not null)
                PosSmoke.Attach(window, lifetime, smokeScenario, args);

            lifetime.MainWindow = window;
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Only a missing asset or an InvalidOperationException leads to the drawn fallback; other
    /// errors propagate.
    /// </summary>
    internal static Bitmap Icon()
    {
        try
        {
            var uri = new Uri("avares://garvora-pos/Assets/icon.png");
            using var stream = AssetLoader.Open(uri);
            return new Bitmap(stream);
        }
        catch (Exception e) when (e is FileNotFoundException or InvalidOperationException)
        {
            return Fallback();
        }
    }

    private static Bitmap Fallback()
    {
        var plate = new Border
        {
            Width = 64,
            Height = 64,
            CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(Color.FromRgb(0x05, 0x96, 0x69)),
            Child = new TextBlock
            {
                Text = "P",
                FontSize = 40,
                FontWeight = FontWeight.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // Measure and Arrange give the detached plate its layout; without them it would render
        // with no size.
        plate.Measure(new Size(64, 64));
        plate.Arrange(new Rect(0, 0, 64, 64));
        // At 96 DPI, 64 layout units map to exactly 64 pixels.
        var bitmap = new RenderTargetBitmap(new PixelSize(64, 64), new Vector(96, 96));
        bitmap.Render(plate);
        return bitmap;
    }
}
