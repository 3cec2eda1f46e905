using System.Net.Http.Headers;
using Garvora.Auth;
using Garvora.Core.Platform;
using Garvora.Platform.Linux.Secrets;
using Garvora.Pos.Data;
using Garvora.Sync;
using Xunit;

namespace Garvora.Tests.Session;

/// <summary>The command journal against the cloud stand-in, which is stopped and started again on the same port.</summary>
public sealed class SyncJournalTests : IAsyncLifetime
{
    private SignedIn _till = null!;

    public async Task InitializeAsync() => _till = await SignedIn.StartAsync("sync");

    public async Task DisposeAsync() => await _till.DisposeAsync();

    private SyncRuntime Runtime(AuthServices auth, string url) => new(
        "pos", new AppDataLayout(Path.Combine(_till.Dir, "till")), auth.Storage, new PosSessionView(auth.Sessions, () => false), "test",
        [(RpcHttpTransport.Prefix, new RpcHttpTransport(name => url + "/api/rpc/" + name,
            async () => await auth.Sessions.CurrentIdTokenAsync(), new OpsReceiptHttp(new SessionReceiptAuth(auth.Sessions))))],
        60_000L);

    [Fact]
    public async Task WriteWhileCloudIsDownIsJournaledAndReachesItWhenBack()
    {
        var url = _till.Url;
        var auth = await _till.SignInAsync();
        var token = await auth.Sessions.CurrentIdTokenAsync();
        await auth.Sessions.BrandAsync();
        await _till.StopCloudAsync();

        using (var offline = Runtime(auth, url))
        {
            await offline.StartAsync();
            await offline.Journal!.AppendAsync("rpc:cash-shift", """{"op":"open","float":500}""");
            Assert.False(await offline.Engine!.DrainOnceAsync(CancellationToken.None));
            Assert.Equal(1, offline.Status.Waiting);
            Assert.True(offline.Status.Offline);
        }

        await _till.RestartCloudAsync();
        // A new start of the till finds the write in the journal on disk and sends it.
        using var online = Runtime(auth, url);
        Assert.Equal(1, online.Status.Waiting);
        await online.StartAsync();
        Assert.True(await online.Engine!.DrainOnceAsync(CancellationToken.None));
        Assert.Equal(0, online.Status.Waiting);
        Assert.Empty(await online.Journal!.SnapshotAsync());

        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var stored = await http.GetStringAsync(url + "/api/rpc/cash-shift");
        Assert.Contains("\"float\":500", stored);
        Assert.Contains("st-2", stored);
    }

    [Fact]
    public async Task ReadsComeFromTheMachineCopyWhileTheCloudIsDown()
    {
        var auth = await _till.SignInAsync();
        var bucket = (await auth.Sessions.BrandAsync()).DataBucket;
        var port = LocalCopyRuntime.Port(LocalCopyRuntime.Open(new AppDataLayout(Path.Combine(_till.Dir, "till"))), new PosSessionView(auth.Sessions, () => false), null);
        await port.BindCurrentAsync();
        var storage = new CopyingStorage(auth.Storage, port);

        Assert.Equal(CopyState.Fresh, (await CanonRead.ReadAsync(storage, bucket, "users/own-1/locations.json", null, default)).State);
        Assert.Equal(CopyState.Missing, (await CanonRead.ReadAsync(storage, bucket, "users/own-1/none.json", null, default)).State);
        var menus = new MenuRepository(storage, auth.Sessions, auth.Cache);
        foreach (var loc in new[] { "loc-1", "loc-2" }) await menus.ReadAsync(loc, default);
        var session = await _till.SessionAsync();
        var assigned = (await session.Locations.FetchAsync(default)).Select(l => l.Id).ToList();
        await _till.StopCloudAsync();

        // The cashier's assigned places come from the till's copy too.
        Assert.Equal(assigned, (await session.Locations.FetchAsync(default)).Select(l => l.Id));

        // loc-1 has no stop list, loc-2 neither a stop list nor menu periods: without the cloud, and so without
        // their copies, the menu's copy stands unmarked.
        foreach (var loc in new[] { "loc-1", "loc-2" }) Assert.NotEmpty((await menus.ReadAsync(loc, default)).Menu.Items);

        var kept = await CanonRead.ReadAsync(storage, bucket, "users/own-1/locations.json", null, default);
        Assert.Equal(CopyState.Copy, kept.State);
        Assert.Contains("loc-1", kept.Text);
        Assert.Equal(CopyState.Unavailable, (await CanonRead.ReadAsync(storage, bucket, "users/own-1/staff.json", null, default)).State);
    }

    /// <summary>A session ending while the next one starts over the same till (an account switch) still writes the
    /// till's copy: the two sessions' copies, writing at once, keep every object and neither fails.</summary>
    [Fact]
    public async Task TwoSessionsCopiesOfOneTillWritingAtOnceKeepEveryObject()
    {
        var auth = await _till.SignInAsync();
        var layout = new AppDataLayout(Path.Combine(_till.Dir, "till"));
        var ports = new[] { 0, 1 }.Select(_ => LocalCopyRuntime.Port(LocalCopyRuntime.Open(layout), new PosSessionView(auth.Sessions, () => false), null)).ToList();
        foreach (var port in ports) await port.BindCurrentAsync();
        await Task.WhenAll(ports.Select((port, n) => Task.Run(() =>
        {
            for (var i = 0; i < 200; i++) port.Save("garvora-data", $"{n}/{i}.json", [(byte)i]);
        })));
        Assert.All(Enumerable.Range(0, 400), i => Assert.NotNull(ports[0].TryRead("garvora-data", $"{i / 200}/{i % 200}.json")));
    }
}
