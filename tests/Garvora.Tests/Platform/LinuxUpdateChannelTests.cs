/*
 * Runs a tarball update end to end against a local HTTP listener that serves a manifest and a gzip
 * tar package from an in-memory map. The channel offers the update only to an older version. It
 * refuses a package whose checksum does not match and leaves the install directory as it was. On a
 * match it replaces the directory and keeps the previous one beside it with an ".old" suffix.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Garvora.Core.Update;
using Garvora.Platform.Linux;
using Garvora.Platform.Linux.Update;
using Xunit;

namespace Garvora.Tests.Platform;

public sealed class LinuxUpdateChannelTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("garvora-upd-").FullName;
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Response bodies keyed by request path, such as "/api/updates/pos/linux/tarball/latest.json";
    /// a path not in the map gets 404.
    /// </summary>
    private readonly Dictionary<string, byte[]> _files = new();
    private readonly string _base;

    public LinuxUpdateChannelTests()
    {
        // Binding to port 0 lets the OS pick a free loopback port; the probe is stopped so the
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _base = $"http://127.0.0.1:{port}/api";
        _listener.Prefixes.Add(_base + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // Stopping the listener in Dispose makes GetContextAsync throw, which ends this
                // background loop.
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                if (_files.TryGetValue(ctx.Request.Url!.AbsolutePath, out var body))
                    await ctx.Response.OutputStream.WriteAsync(body);
                else
                    ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        });
    }

    public void Dispose()
    {
        _listener.Stop();
        TestDirs.Remove(_dir);
    }

    [Fact]
    public async Task TarballUpdateReplacesTheAppDirectoryOnlyWhenTheChecksumHolds()
    {
        var app = Path.Combine(_dir, "garvora-pos");
        Directory.CreateDirectory(app);
        File.WriteAllText(Path.Combine(app, "version.txt"), "1.0.0");

        var packed = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the gzip stream is disposed; both writers
        // are disposed before ToArray, so the archive bytes are complete.
        await using (var gz = new GZipStream(packed, CompressionLevel.Fastest, leaveOpen: true))
        await using (var tar = new TarWriter(gz))
        {
            var entry = new PaxTarEntry(TarEntryType.RegularFile, "version.txt") { DataStream = new MemoryStream(Encoding.UTF8.GetBytes("1.1.0")) };
            await tar.WriteEntryAsync(entry);
        }
        var package = packed.ToArray();
        var sha = Convert.ToHexStringLower(SHA256.HashData(package));
        // The manifest's url is relative and the package is served beside latest.json; sha256 is
        // the lowercase hex SHA-256 of the exact package bytes, and size is their length.
        _files["/api/updates/pos/linux/tarball/latest.json"] = Encoding.UTF8.GetBytes(
            $$"""{"version":"1.1.0","url":"pos-1.1.0.tar.gz","sha256":"{{sha}}","size":{{package.Length}}}""");
        _files["/api/updates/pos/linux/tarball/pos-1.1.0.tar.gz"] = package;

        var saved = new List<string>();
        // Only the environment lookup yields a source: it answers UpdateSourceLadder.UrlEnv with
        // the listener's base URL.
        var ladder = new UpdateSourceLadder(() => null, () => null, () => null, _ => Task.FromResult<string?>(null),
            saved.Add, NullLog.Instance, n => n == UpdateSourceLadder.UrlEnv ? _base : null);
        using var http = new HttpClient();
        var channel = new LinuxUpdateChannel(http, ladder, "pos", LinuxInstallChannel.Tarball, NullLog.Instance) { InstallDirectory = app };

        // The same version as the manifest gets no offer; 1.0.9 is older than 1.1.0, so it gets
        // one.
        Assert.Null(await channel.CheckAsync("1.1.0", CancellationToken.None));
        var offer = await channel.CheckAsync("1.0.9", CancellationToken.None);
        Assert.Equal("1.1.0", offer!.Version);

        // Sixty-four zeros do not match the package's hash, so install throws and version.txt
        // still reads 1.0.0.
        await Assert.ThrowsAsync<InvalidDataException>(() => channel.InstallAsync(offer with { Sha256 = new string('0', 64) }, null, CancellationToken.None));
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(app, "version.txt")));

        var result = await channel.InstallAsync(offer, null, CancellationToken.None);
        Assert.True(result.Installed);
        Assert.Equal("1.1.0", File.ReadAllText(Path.Combine(app, "version.txt")));
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(app + ".old", "version.txt")));
    }
}
