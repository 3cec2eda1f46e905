using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Garvora.Auth;
using Garvora.Core.Platform;
using Garvora.Core.Update;
using Garvora.Pos.App.Session;
using Garvora.Platform.Linux;
using Garvora.Platform.Linux.Desktop;
using Garvora.Platform.Linux.Update;

namespace Garvora.Pos.App.Ui;

/// <summary>Обновления кассы: только канал linux, источник — лестница доменов бренда и страна.</summary>
internal static class PosUpdates
{
    /// <summary>
    /// Installs download over this client, so one request may run up to two minutes.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };
    /// <summary>
    /// The country lookup has its own client, capped at five seconds whatever the download timeout
    /// is.
    /// </summary>
    private static readonly HttpClient GeoHttp = new() { Timeout = TimeSpan.FromSeconds(5) };

    public static UpdateController Create(AuthServices auth, AppDataLayout layout, Garvora.Core.Support.ICoreLog log)
    {
        LinuxInstallChannel channel = LinuxInstall.Current("pos");
        LinuxUpdateChannel source = new(Http, Ladder(auth, log), "pos", channel, log);
        string attemptPath = Path.Combine(layout.Root, "update-attempt.json");
        return new UpdateController(source, Program.Version, new UpdateAttemptNote(attemptPath), log);
    }

    internal static UpdateSourceLadder Ladder(AuthServices auth, Garvora.Core.Support.ICoreLog log) => new(
        sessionBrand: () => auth.Sessions.Tokens.Current is null ? null : auth.Sessions.Brand,
        lastBrand: () => auth.Contour.LastBrandDomain ?? auth.Contour.Sticky?.BrandDomain,
        region: () => auth.Contour.BrandDomain,
        country: ct => UpdateGeo.CountryAsync(GeoHttp, ct, log),
        saveLast: auth.Contour.SaveLastBrandDomain,
        log: log);

    /// <summary>После установки планирует перезапуск и закрывает процесс.
    /// Под `dotnet` (`Environment.ProcessPath` = `/usr/bin/dotnet`) путь к сборке передаётся аргументом.</summary>
    public static void Restart(Garvora.Core.Support.ICoreLog log)
    {
        var (exe, args) = RestartCommand(Environment.GetEnvironmentVariable, Environment.ProcessPath, AppContext.BaseDirectory,
            typeof(Program).Assembly.Location, Environment.GetCommandLineArgs());
        if (!LinuxUpdateChannel.ScheduleRestart(exe, args))
        {
            log.Warn("pos.update", "перезапуск не запланирован — закройте и откройте кассу");
            return;
        }

        log.Info("pos.update", "перезапуск после обновления");
        // The desktop shell is closed first. The classic lifetime is the fallback; with neither,
        // nothing closes.
        LinuxDesktopShell? shell = Program.Shell;
        if (shell is not null) shell.Quit();
        else (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }

    /// <summary>Что запустить после установки: установленный файл, а не старый процесс — AppImage (<c>$APPIMAGE</c>;
    /// сам процесс идёт из смонтированного старого образа), иначе тот же файл в каталоге установки (заменённый каталог
    /// архива уходит в <c>.old</c> вместе с путём процесса); аргументы этого запуска сохраняются.</summary>
    internal static (string? Exe, IReadOnlyList<string> Args) RestartCommand(Func<string, string?> env, string? processPath,
        string baseDir, string assembly, IReadOnlyList<string> commandLine)
    {
        // A null ProcessPath gives a null exe. The suffix match is ordinal and case-sensitive.
        var dev = processPath?.EndsWith("/dotnet", StringComparison.Ordinal) == true;
        var exe = env("APPIMAGE") is { Length: > 0 } image ? image
            : processPath is null || dev ? processPath : Path.Combine(baseDir, Path.GetFileName(processPath));
        IReadOnlyList<string> args = dev ? [assembly, .. commandLine.Skip(1)] : [.. commandLine.Skip(1)];
        return (exe, args);
    }
}
