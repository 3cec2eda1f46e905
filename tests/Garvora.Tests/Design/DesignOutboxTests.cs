/*
 * Tests DesignOutbox, which writes design drafts to a remote file using conditional writes on a
 * version key and keeps them in an on-disk pending store when they cannot be written. The
 * in-memory Files hands out a new key per write, answers Stale for an old key and throws while
 * Offline. Cases cover a plain save and a device-targeted save. A conflicting save needs a person
 * until forced with "mine". An offline save is flushed later, and a deferred draft stays until
 * discarded.
 */
using System.Text.Json.Nodes;
using Garvora.Pos.Design.Model;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Design.Write;
using Xunit;

namespace Garvora.Tests.Design;

public sealed class DesignOutboxTests : IDisposable
{
    /// Хранилище в памяти с условной записью по ключу версии.
    private sealed class Files : IPosDesignFiles
    {
        /// <summary>
        /// Path mapped to the file text and its current version key.
        /// </summary>
        public readonly Dictionary<string, (string Text, string Key)> Data = new();
        public bool Offline;
        private int _rev;

        /// <summary>
        /// Keys r1, r2 and so on change on every write, so any write makes older keys stale.
        /// </summary>
        public void Put(string path, string text) => Data[path] = (text, "r" + ++_rev);

        public Task<PosDesignFileText?> ReadAsync(string path, CancellationToken ct)
        {
            if (Offline) throw new HttpRequestException("offline");
            return Task.FromResult(Data.TryGetValue(path, out var f) ? new PosDesignFileText(f.Text, f.Key) : null);
        }

        public Task<PosDesignPut> WriteAsync(string path, string text, string? ifKey, CancellationToken ct)
        {
            if (Offline) throw new HttpRequestException("offline");
            // A null key or a missing file writes without a check.
            if (ifKey is not null && Data.TryGetValue(path, out var f) && f.Key != ifKey) return Task.FromResult(new PosDesignPut(PosDesignPutResult.Stale));
            Put(path, text);
            return Task.FromResult(new PosDesignPut(PosDesignPutResult.Written, Data[path].Key));
        }
    }

    /// <summary>
    /// Pending store directory, unique per test. Dispose deletes it only if it exists.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "garvora-outbox-" + Guid.NewGuid().ToString("N"));
    private readonly Files _files = new();
    private readonly DesignOutbox _box;
    private const string Path1 = "own/loc1/design.json";

    public DesignOutboxTests()
    {
        // The path builder maps owner "own" and location "loc1" to Path1.
        _box = new DesignOutbox(new PosDesignPendingStore(_dir), _files, (o, l) => $"{o}/{l}/design.json");
        // Seed file: the default workspace with menuBar a, b.
        _files.Put(Path1, """{"workspaces":{"default":{"id":"default","name":"Main","layout":{"v":1,"base":{"design":{"zones":{"menuBar":["a","b"]}}}}}}}""");
    }

    public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }

    /// <summary>
    /// A draft for location loc1, device dev1 and the default workspace with one op moving b to
    /// index 0 of menuBar. target selects the shared workspace or a device profile.
    /// </summary>
    private static PosDesignDraft Draft(string target = "workspace") =>
        new("loc1", "dev1", "default", null, "2026-12-14T00:00:00.000Z", [PosDesignOp.Move("b", "menuBar", 0)], target);

    /// <summary>
    /// Reads the menuBar of a workspace's layout part from the stored text.
    /// </summary>
    private IReadOnlyList<string> Served(string ws = "default") => PosDesignJson.Strings(
        PosDesignFile.PartFor(JsonNode.Parse(_files.Data[Path1].Text)?["workspaces"]?[ws] as JsonObject, null)?["design"]?["zones"]?["menuBar"]);

    [Fact]
    public async Task SaveWritesTheFileTheStoreThenServes()
    {
        // Passes the current key, so the conditional write succeeds.
        var w = await _box.SaveAsync("own", _files.Data[Path1].Key, Draft(), null, null, null, null, default);
        Assert.Equal(PosDesignSaveKind.Saved, w.Kind);
        Assert.Equal(["b", "a"], Served());
        Assert.Equal(_files.Data[Path1].Text, w.Text);
        // After a successful save nothing stays pending.
        Assert.Null(_box.Get("own", "loc1", "dev1"));
    }

    [Fact]
    public async Task DeviceSaveGoesToItsOwnProfileAndRouting()
    {
        await _box.SaveAsync("own", _files.Data[Path1].Key, Draft("device"), null, null, null, null, default);
        var file = (JsonObject)JsonNode.Parse(_files.Data[Path1].Text)!;
        // The device save creates and routes to a profile derived from the device id.
        Assert.Equal("device-dev1", PosDesignSave.DeviceProfileId(file, "dev1"));
        Assert.Equal(["b", "a"], Served("device-dev1"));
        // The shared workspace keeps its order.
        Assert.Equal(["a", "b"], Served());
    }

    [Fact]
    public async Task SaveAgainstChangedFileIsConflictAndMineOverwrites()
    {
        var key = _files.Data[Path1].Key;
        // Another writer bumps the key, so the test's key is now stale.
        _files.Put(Path1, _files.Data[Path1].Text.Replace("\"Main\"", "\"Theirs\""));

        var w = await _box.SaveAsync("own", key, Draft(), null, null, null, null, default);
        Assert.Equal(PosDesignSaveKind.Superseded, w.Kind);
        // The draft is kept but marked as needing a person's choice.
        Assert.True(_box.Get("own", "loc1", "dev1")?.NeedsPerson);
        Assert.Equal(["a", "b"], Served());
        // Flush skips drafts that need a person.
        Assert.Empty(await _box.FlushAsync("own", l => Path1, _ => null, default));

        // "mine" writes over the other change.
        var mine = await _box.SaveAsync("own", key, Draft(), null, null, null, "mine", default);
        Assert.Equal(PosDesignSaveKind.Saved, mine.Kind);
        Assert.Equal(["b", "a"], Served());
    }

    [Fact]
    public async Task OfflineSaveWaitsAndIsFlushedWhenOnline()
    {
        _files.Offline = true;
        var w = await _box.SaveAsync("own", _files.Data[Path1].Key, Draft(), null, null, null, null, default);
        Assert.Equal(PosDesignSaveKind.KeptLocal, w.Kind);
        // Saved marks a draft waiting to be sent, unlike a deferred one.
        Assert.True(_box.Get("own", "loc1", "dev1")?.Saved);

        _files.Offline = false;
        var sent = await _box.FlushAsync("own", l => Path1, _ => null, default);
        Assert.Equal(PosDesignSaveKind.Saved, Assert.Single(sent).Write.Kind);
        Assert.Equal(["b", "a"], Served());
        // After the flush the store holds nothing for the owner.
        Assert.Empty(_box.Store.List("own"));
    }

    [Fact]
    public void DeferredDraftIsOfferedUntilDiscarded()
    {
        var changes = new List<PosDesignPendingChange>();
        _box.Changed += changes.Add;
        _box.Defer("own", Draft());

        var pending = _box.Get("own", "loc1", "dev1");
        Assert.False(pending?.Saved);
        Assert.Equal("move", PosDesignJson.Str(Assert.Single(pending!.Draft.Ops)["op"]));
        _box.Discard("own", "loc1", "dev1");
        Assert.Null(_box.Get("own", "loc1", "dev1"));
        // Defer and Discard each raise Changed once.
        Assert.Equal(2, changes.Count);
    }
}
