/*
 * Checks a Linux update feed and installs the offered build according to how the app was
 * installed. CheckAsync walks the source ladder until one step answers and turns a newer feed
 * entry into an UpdateOffer. InstallAsync either returns an admin command for Debian or downloads
 * through DownloadAsync, which verifies size and SHA-256, and then swaps the new build in by
 * renaming. ScheduleRestart runs separately after installing: it launches a shell that waits for
 * this process to exit before starting the executable again.
 */
using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Garvora.Core.Support;
using Garvora.Core.Update;

namespace Garvora.Platform.Linux.Update;

/// <summary>
/// Лента обновлений Linux: <c>{ApiBase}/updates/&lt;app&gt;/linux/&lt;канал&gt;/latest.json</c> по ступеням
/// <see cref="UpdateSourceLadder"/>. Ставит по каналу установки: AppImage — заменой файла, архив —
/// заменой каталога приложения; пакет Debian ставит администратор (команда в ответе).
/// </summary>
public sealed class LinuxUpdateChannel(
    HttpClient http, UpdateSourceLadder ladder, string app, LinuxInstallChannel channel, ICoreLog log) : IUpdateSource
{
    /// <summary>Каталог приложения для канала Tarball.</summary>
    internal string InstallDirectory { get; init; } = AppContext.BaseDirectory.TrimEnd('/');

    /// <summary>Файл AppImage; по умолчанию из переменной APPIMAGE.</summary>
    internal string? AppImagePath { get; init; } = Environment.GetEnvironmentVariable("APPIMAGE");

    /// <summary>
    /// Development builds never take updates.
    /// </summary>
    public bool Enabled => channel != LinuxInstallChannel.Dev;

    /// <summary>
    /// The url field may be relative; CheckAsync resolves it against the feed's own address.
    /// </summary>
    private sealed record Feed(
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("url")] string Url,
        [property: JsonPropertyName("sha256")] string? Sha256,
        [property: JsonPropertyName("size")] long? Size);

    public async Task<UpdateOffer?> CheckAsync(string currentVersion, CancellationToken ct)
    {
        // An empty ladder fails at once, before any country lookup.
        var steps = ladder.Steps();
        if (steps.Count == 0)
        {
            throw new HttpRequestException("нет адреса ленты обновлений");
        }

        var country = await ladder.CountryAsync(ct).ConfigureAwait(false);
        HttpRequestException? last = null;
        // Steps are tried in order, and only an HttpRequestException moves on to the next one.
        // Other errors, such as malformed JSON or cancellation, propagate.
        foreach (var step in steps)
        {
            var url = new Uri($"{step.ApiBase}/updates/{app}/linux/{LinuxInstall.Tag(channel)}/latest.json" +
                              (country is null ? "" : "?country=" + Uri.EscapeDataString(country)));
            Feed? feed;
            try
            {
                feed = await http.GetFromJsonAsync<Feed>(url, ct).ConfigureAwait(false);
            }
            catch (HttpRequestException e)
            {
                log.Warn("update", $"лента {step.ApiBase}: {e.Message}");
                last = e;
                continue;
            }

            // The first step that answers is reported as working even when it offers nothing new.
            ladder.Worked(step);
            if (feed is null || !Newer(feed.Version, currentVersion))
            {
                return null;
            }

            // For a feed read at base/updates/a/linux/stable/latest.json, a url of "a.tar.gz"
            // resolves to base/updates/a/linux/stable/a.tar.gz; an absolute url is used as is.
            return new UpdateOffer(feed.Version, new Uri(url, feed.Url), feed.Sha256, feed.Size);
        }

        // The loop ran at least once, and every pass either returned or stored its error, so last
        // is set here.
        throw last!;
    }

    /// <summary>Сравнение версий <c>major.minor.build</c>; неразборчивая версия ленты не новее.</summary>
    internal static bool Newer(string offered, string current)
        => Version.TryParse(offered, out var o) && (!Version.TryParse(current, out var c) || o > c);

    public async Task<UpdateInstallResult> InstallAsync(UpdateOffer offer, IProgress<double>? progress, CancellationToken ct)
    {
        switch (channel)
        {
            case LinuxInstallChannel.Deb:
                // Debian installs are not touched; the result is false and carries the upgrade
                // command for an administrator.
                return new UpdateInstallResult(false, $"sudo apt-get install --only-upgrade {LinuxInstall.PackageName(app)}");
            // Without an AppImage path, the AppImage channel falls through to the default case and
            // throws.
            case LinuxInstallChannel.AppImage when AppImagePath is { } image:
            {
                var next = image + ".new";
                await DownloadAsync(offer, next, ct).ConfigureAwait(false);
                progress?.Report(1);
                // The new file takes the old file's mode plus user execute before it replaces the
                // old one.
                File.SetUnixFileMode(next, File.GetUnixFileMode(image) | UnixFileMode.UserExecute);
                File.Move(next, image, overwrite: true);
                return new UpdateInstallResult(true);
            }
            case LinuxInstallChannel.Tarball:
            {
                // The archive is named by app and version in the system temp directory.
                var archive = Path.Combine(Path.GetTempPath(), $"{LinuxAppPaths.Vendor}-{app}-{offer.Version}.tar.gz");
                var next = InstallDirectory + ".new";
                var old = InstallDirectory + ".old";
                try
                {
                    await DownloadAsync(offer, archive, ct).ConfigureAwait(false);
                    progress?.Report(1);
                    // A leftover .new directory from an earlier attempt is cleared so that old
                    // files do not mix with the new extraction.
                    if (Directory.Exists(next))
                    {
                        Directory.Delete(next, true);
                    }

                    Directory.CreateDirectory(next);
                    await using (var gz = new GZipStream(File.OpenRead(archive), CompressionMode.Decompress))
                    {
                        await TarFile.ExtractToDirectoryAsync(gz, next, overwriteFiles: true, ct).ConfigureAwait(false);
                    }
                }
                finally
                {
                    // The archive is removed whether extraction succeeded or not.
                    File.Delete(archive);
                }

                // Only one .old copy is kept; the previous one is removed before the swap.
                if (Directory.Exists(old))
                {
                    Directory.Delete(old, true);
                }

                // The running process keeps its files open through the rename.
                Directory.Move(InstallDirectory, old);
                // Between the two moves the install directory is briefly absent; the new tree
                // takes its place only after the old one has moved aside.
                Directory.Move(next, InstallDirectory);
                return new UpdateInstallResult(true);
            }
            default:
                // Dev, and AppImage without a path, end here.
                throw new IOException($"канал {LinuxInstall.Tag(channel)} не обновляется сам");
        }
    }

    /// <summary>Качает в файл и сверяет размер и SHA-256 ленты; несовпадение — InvalidDataException.</summary>
    private async Task DownloadAsync(UpdateOffer offer, string path, CancellationToken ct)
    {
        // The body is streamed straight into the file instead of being buffered in memory.
        using (var response = await http.GetAsync(offer.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            await using var file = File.Create(path);
            await response.Content.CopyToAsync(file, ct).ConfigureAwait(false);
        }

        // The size check runs before hashing, so a truncated download is rejected without reading
        // it again.
        if (offer.SizeBytes is { } size && new FileInfo(path).Length != size)
        {
            File.Delete(path);
            throw new InvalidDataException("размер загрузки не совпал с лентой");
        }

        // A null or empty checksum skips verification. The lowercase hex is compared
        // case-insensitively with the feed's value.
        if (offer.Sha256 is { Length: > 0 } expected)
        {
            await using var read = File.OpenRead(path);
            var actual = Convert.ToHexStringLower(await SHA256.HashDataAsync(read, ct).ConfigureAwait(false));
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            {
                // The read stream is closed before the file is deleted.
                read.Close();
                File.Delete(path);
                throw new InvalidDataException("контрольная сумма загрузки не совпала с лентой");
            }
        }
    }

    /// <summary>Запускает фоновую оболочку, которая дождётся выхода этого процесса и запустит
    /// <paramref name="exe"/> с <paramref name="args"/>. False — запускать нечего или не вышло.</summary>
    public static bool ScheduleRestart(string? exe, IReadOnlyList<string>? args)
    {
        if (string.IsNullOrEmpty(exe))
        {
            return false;
        }

        var start = new ProcessStartInfo("/bin/sh") { UseShellExecute = false };
        start.ArgumentList.Add("-c");
        // Inside the script, $0 is "restart" and $1 is this process's id. The loop polls every 0.2
        // s while that process exists, then shift drops the id and exec runs the executable with
        // its arguments.
        start.ArgumentList.Add("while kill -0 \"$1\" 2>/dev/null; do sleep 0.2; done; shift; exec \"$@\"");
        start.ArgumentList.Add("restart");
        start.ArgumentList.Add(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        start.ArgumentList.Add(exe);
        foreach (var arg in args ?? [])
        {
            start.ArgumentList.Add(arg);
        }

        try
        {
            // A failure to start /bin/sh is reported as false instead of being thrown.
            return Process.Start(start) is not null;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }
}
