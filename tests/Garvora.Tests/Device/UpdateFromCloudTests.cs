/*
 * Drives the POS update flow end to end against a locally started cloud server. The first test
 * writes a tar.gz holding version.txt "1.1.0" and a latest.json describing it into the server's
 * data directory. It then points an UpdateSourceLadder at the server only through its environment
 * lookup. An UpdateController over the Linux tarball channel then checks and installs. The result
 * is Ready, and the install directory's version.txt becomes "1.1.0". The second test checks the
 * restart command for AppImage and tarball installs, and that an update error banner reads without
 * Cyrillic letters under an English override.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Garvora.CloudStub;
using Garvora.Core.Update;
using Garvora.Platform.Linux;
using Garvora.Platform.Linux.Update;
using Garvora.Pos.App.Ui;
using Garvora.UI.Localization;
using Xunit;

namespace Garvora.Tests.Device;

/// <summary>The update bar's controller over the Linux channel, fed by the cloud stand-in's update feed.</summary>
public sealed class UpdateFromCloudTests : IDisposable
{
    /// <summary>
    /// A per-instance temp directory, removed recursively in Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("garvora-cloud-upd-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task UpdateOfferedByTheCloudReachesReady()
    {
        var packed = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the gzip stream closes. Both using blocks
        // must end before ToArray so the gzip trailer is written.
        await using (var gz = new GZipStream(packed, CompressionLevel.Fastest, leaveOpen: true))
        await using (var tar = new TarWriter(gz))
            await tar.WriteEntryAsync(new PaxTarEntry(TarEntryType.RegularFile, "version.txt") { DataStream = new MemoryStream(Encoding.UTF8.GetBytes("1.1.0")) });
        var package = packed.ToArray();
        // The tarball feed sits under buckets/garvora-updates/pos/linux/tarball of the server's
        // data directory, matching product "pos" and the Tarball channel.
        var feed = Path.Combine(_dir, "cloud", "buckets", "garvora-updates", "pos", "linux", "tarball");
        Directory.CreateDirectory(feed);
        File.WriteAllBytes(Path.Combine(feed, "pos-1.1.0.tar.gz"), package);
        File.WriteAllText(Path.Combine(feed, "latest.json"),
            $$"""{"version":"1.1.0","url":"pos-1.1.0.tar.gz","sha256":"{{Convert.ToHexStringLower(SHA256.HashData(package))}}","size":{{package.Length}}}""");
        // Port 0 lets the server take a free port, which is read back from Urls below.
        await using var cloud = CloudServer.Build(["--port", "0", "--data", Path.Combine(_dir, "cloud")]);
        await cloud.StartAsync();
        var app = Path.Combine(_dir, "garvora-pos");
        Directory.CreateDirectory(app);
        File.WriteAllText(Path.Combine(app, "version.txt"), "1.0.0");

        // Every other source in the ladder answers null. The environment lookup answers only
        // UrlEnv, with the server URL plus "/api", so the feed is the only source.
        var ladder = new UpdateSourceLadder(() => null, () => null, () => null, _ => Task.FromResult<string?>(null),
            _ => { }, NullLog.Instance, n => n == UpdateSourceLadder.UrlEnv ? cloud.Urls.Single() + "/api" : null);
        using var http = new HttpClient();
        // The install directory starts with version.txt "1.0.0", which the install replaces.
        var channel = new LinuxUpdateChannel(http, ladder, "pos", LinuxInstallChannel.Tarball, NullLog.Instance) { InstallDirectory = app };
        // The controller is told the running version is "1.0.0", so the feed's 1.1.0 counts as
        // newer.
        var updates = new UpdateController(channel, "1.0.0", new UpdateAttemptNote(Path.Combine(_dir, "attempt.json")), NullLog.Instance);

        await updates.CheckNowAsync(free: true);
        Assert.Equal(UpdateStage.Available, updates.State.Stage);
        // The predicate returns true. After the install, the stage is Ready and version.txt holds
        // the packaged text.
        await updates.InstallAsync(() => true);
        Assert.Equal(UpdateStage.Ready, updates.State.Stage);
        Assert.Equal("1.1.0", File.ReadAllText(Path.Combine(app, "version.txt")));
    }

    [Fact]
    public void RestartStartsTheInstalledFileWithThisStartsArgumentsAndAFailureReadsInEnglish()
    {
        // An AppImage runs from its old image mounted aside; $APPIMAGE names the file the update replaced.
        var image = Path.Combine(_dir, "garvora-pos.AppImage");
        File.WriteAllText(image, "new");
        var mount = Path.Combine(_dir, ".mount_old") + "/";
        // With APPIMAGE set, the command starts that image file. Its arguments are the given ones
        // without the leading dll path, giving "--location loc-1".
        var (exe, args) = PosUpdates.RestartCommand(n => n == "APPIMAGE" ? image : null,
            mount + "garvora-pos", mount, mount + "garvora-pos.dll", [mount + "garvora-pos.dll", "--location", "loc-1"]);
        Assert.Equal((image, "--location loc-1"), (exe, string.Join(" ", args)));
        // A tarball's process path follows its directory moved to .old; the install directory holds the new file.
        var app = Path.Combine(_dir, "garvora-pos") + "/";
        (exe, args) = PosUpdates.RestartCommand(_ => null,
            Path.Combine(_dir, "garvora-pos.old", "garvora-pos"), app, app + "garvora-pos.dll", [app + "garvora-pos.dll", "--lang", "en"]);
        Assert.Equal((app + "garvora-pos", "--lang en"), (exe, string.Join(" ", args)));

        // The language override is global, so the previous value is restored in finally, even if
        // the assertion fails.
        var before = GarvoraLanguage.Override;
        GarvoraLanguage.SetOverride("en");
        try
        {
            var banner = PosUpdateTexts.Banner(new UpdateState(UpdateStage.Error, "1.1.0", Error: UpdateController.NotApplied))!;
            // The error banner for NotApplied must contain no Cyrillic letter once English is
            // forced.
            Assert.DoesNotMatch("[А-Яа-я]", banner);
        }
        finally
        {
            GarvoraLanguage.SetOverride(before);
        }
    }
}
