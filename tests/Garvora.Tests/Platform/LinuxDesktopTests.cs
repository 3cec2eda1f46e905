/*
 * Checks the Linux desktop integration. The tests cover the single-instance relay that passes a
 * second start's arguments to the first, URL-scheme registration in the user's applications folder
 * and mimeapps.list, and the autostart entry for an AppImage build. Paths come from an environment
 * lookup passed in and pointed at temp folders, so the user's real XDG files are left alone. Each
 * relay test uses a fresh identity, so its socket does not meet another run's.
 */
using Garvora.Platform.Linux;
using Garvora.Platform.Linux.Autostart;
using Garvora.Platform.Linux.Desktop;
using Garvora.Platform.Linux.Protocol;
using Xunit;

namespace Garvora.Tests.Platform;

public sealed class LinuxDesktopTests
{
    /// <summary>
    /// The random suffix gives each call its own app id and so its own relay.
    /// </summary>
    private static LinuxAppIdentity Identity() => new(
        "test-" + Guid.NewGuid().ToString("N")[..8], "pos", "garvora-pos", "Garvora POS", ["garvora-pos", "cenalypos"]);

    [Fact]
    public async Task SecondStartHandsItsArgsToTheFirst()
    {
        var identity = Identity();
        using var first = LinuxDesktopShell.Start(identity, [], NullLog.Instance, out var firstCode);
        Assert.NotNull(first);
        // The first start owns the relay.
        Assert.True(first.Relay!.IsPrimary);
        var got = new TaskCompletionSource<LaunchRequest>();
        first.Launched += r => got.TrySetResult(r);

        // With the same identity, this start hands its arguments to the first and gets no shell
        // back.
        var second = LinuxDesktopShell.Start(identity, ["--lang", "ru", "CenalyPos://done?code=1"], NullLog.Instance, out var code);

        Assert.Null(second);
        // The hand-over counts as success, with exit code 0.
        Assert.Equal(0, code);
        var req = await got.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(["--lang", "ru", "CenalyPos://done?code=1"], req.Args);
        // Args keeps every argument in order, and Uris holds only the scheme link.
        Assert.Equal(["CenalyPos://done?code=1"], req.Uris);

        // A start that may not hand over runs on its own; after the first is gone the next start owns the socket.
        using (var alone = LinuxDesktopShell.Start(identity, ["--smoke"], NullLog.Instance, out _, false))
            Assert.False(alone!.Relay!.IsPrimary);
        // Disposing the first frees its relay for the next start.
        first.Dispose();
        using var next = LinuxDesktopShell.Start(identity, [LaunchRequest.AutostartArg], NullLog.Instance, out _);
        Assert.True(next!.Relay!.IsPrimary);
        // The autostart argument marks the launch as coming from autostart.
        Assert.True(next.Launch.FromAutostart);
    }

    [Fact]
    public void RegisterProtocolWritesEntryAndKeepsOtherHandlers()
    {
        var xdg = Directory.CreateTempSubdirectory("garvora-xdg-").FullName;
        try
        {
            Func<string, string?> env = n => n switch
            {
                "XDG_DATA_HOME" => Path.Combine(xdg, "data"),
                "XDG_CONFIG_HOME" => Path.Combine(xdg, "config"),
                _ => null,
            };
            Directory.CreateDirectory(Path.Combine(xdg, "config"));
            // An existing default handler for cenalypos, plus unrelated entries in two sections.
            File.WriteAllText(Path.Combine(xdg, "config", "mimeapps.list"),
                "[Default Applications]\nx-scheme-handler/cenalypos=old.desktop\ntext/plain=editor.desktop\n[Added Associations]\nimage/png=viewer.desktop\n");

            var id = LinuxProtocol.RegisterUser("garvora-pos", "Garvora POS", "/usr/bin/dotnet",
                ["garvora-pos", "cenalypos"], env, NullLog.Instance, ["/opt/my app/garvora-pos.dll"]);

            Assert.Equal("garvora-pos.desktop", id);
            var entry = File.ReadAllLines(Path.Combine(xdg, "data", "applications", id));
            // The path containing a space is quoted, and %u passes the opened link.
            Assert.Contains("Exec=/usr/bin/dotnet \"/opt/my app/garvora-pos.dll\" %u", entry);
            Assert.Contains("MimeType=x-scheme-handler/garvora-pos;x-scheme-handler/cenalypos;", entry);
            var list = File.ReadAllLines(Path.Combine(xdg, "config", "mimeapps.list"));
            // The old cenalypos default is replaced, both schemes are added at the end of Default
            // Applications, and all other lines and sections keep their order.
            Assert.Equal(
                ["[Default Applications]", "text/plain=editor.desktop", "x-scheme-handler/garvora-pos=garvora-pos.desktop",
                 "x-scheme-handler/cenalypos=garvora-pos.desktop", "[Added Associations]", "image/png=viewer.desktop"], list);
        }
        finally
        {
            Directory.Delete(xdg, true);
        }
    }

    [Fact]
    public void AutostartOfAnAppImageStartsTheImageFileNotItsMount()
    {
        var xdg = Directory.CreateTempSubdirectory("garvora-xdg-").FullName;
        try
        {
            var autostart = LinuxAutostart.For("pos", "garvora-pos", "Garvora POS",
                n => n switch { "XDG_CONFIG_HOME" => xdg, "APPIMAGE" => "/home/kassa/Garvora.AppImage", _ => null },
                "/tmp/.mount_GarvorXYZ/usr/bin/garvora-pos");
            autostart.Enable();
            Assert.True(autostart.IsEnabled);
            // The entry runs the image file from APPIMAGE with --autostart, not the binary inside
            // the mount.
            Assert.Contains("Exec=/home/kassa/Garvora.AppImage --autostart", File.ReadAllLines(Path.Combine(xdg, "autostart", "garvora-pos.desktop")));
        }
        finally
        {
            Directory.Delete(xdg, true);
        }
    }
}
