/*
 * Keeps a local copy of bucket objects on disk, in one folder per owner, with a SHA-256 checksum
 * for each object so reads can fall back to it. LocalCopy stores each object under a hashed file
 * name in the owner's folder, with an index.json that maps names to checksum and save time. Every
 * LocalCopy operation takes one process-wide lock. SessionLocalCopy gets the owner from the
 * current login through CacheIdentity and passes calls on to LocalCopy; it does nothing while no
 * owner is bound. WorkingSets rechecks each stored object to report damage, which
 * WorkingSetSummary reduces for the screen.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Garvora.Core.Platform;
using Garvora.Core.Support;

namespace Garvora.Sync;

/// <summary>Чья копия: владелец входа (у каждого владельца свои объекты).</summary>
public sealed record CacheIdentity(string OwnerId)
{
    /// <summary>
    /// A null or empty owner id gives no identity, so nothing is copied for that login.
    /// </summary>
    public static async Task<CacheIdentity?> CurrentAsync(PosSessionView view) =>
        await view.OwnerIdAsync() is { Length: > 0 } owner ? new CacheIdentity(owner) : null;

    /// <summary>Имя папки копии.</summary>
    public string Key() => "owner-" + string.Concat(OwnerId.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_'));
}

/// <summary>Копия одного владельца: сколько объектов, сколько из них не сходятся с записанной суммой, когда последний записан.</summary>
public sealed record WorkingSet(string Key, int Objects, int Damaged, long? LatestAt);

/// <summary>Сводка рабочего набора текущего входа для экрана.</summary>
public sealed record WorkingSetSummary(int Objects, bool Damaged, long? LatestAt)
{
    /// <summary>null — копии для этого входа нет.</summary>
    public static WorkingSetSummary? Of(IReadOnlyList<WorkingSet> sets, string? key) =>
        sets.FirstOrDefault(s => s.Key == key) is { } set ? new WorkingSetSummary(set.Objects, set.Damaged > 0, set.LatestAt) : null;
}

/// <summary>
/// Машинная копия объектов бакетов на диске (<c>copy/</c> в данных): каждый прочитанный из облака объект
/// ложится сюда с суммой SHA-256, и касса читает его отсюда, когда облако не отвечает. Объект пишется во
/// временный файл и переименовывается, так что обрыв оставляет прежнюю целую копию.
/// </summary>
public sealed class LocalCopy : IDisposable
{
    /// <summary>
    /// Sha256 is the lowercase hex checksum of the saved bytes. SavedAt is the local save time in
    /// Unix milliseconds, not the object's own timestamp.
    /// </summary>
    private sealed record Entry(string Sha256, long SavedAt);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _root;
    private readonly ICoreLog? _log;
    /// <summary>
    /// The lock is static, so it serializes disk access across every LocalCopy instance in the
    /// process, not just within one.
    /// </summary>
    private static readonly object Gate = new();

    internal LocalCopy(string root, ICoreLog? log)
    {
        _root = root;
        _log = log;
    }

    /// <summary>
    /// Any bucket and key become a 64-character hex file name, which stays valid on disk whatever
    /// characters the key holds.
    /// </summary>
    private static string Name(string bucket, string key) =>
        Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(bucket + "\n" + key)));

    private string Dir(string identity) => Path.Combine(_root, identity);

    /// <summary>
    /// A missing index gives an empty map. A corrupt one is logged and also treated as empty, and
    /// the next SaveIndex overwrites it, so objects it listed read as absent.
    /// </summary>
    private Dictionary<string, Entry> Index(string identity)
    {
        var file = Path.Combine(Dir(identity), "index.json");
        try
        {
            return File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(file), Json) ?? [] : [];
        }
        catch (JsonException e)
        {
            _log?.Warn("local-copy", "оглавление копии испорчено — копия начинается заново", e);
            return [];
        }
    }

    /// <summary>
    /// The caller must make sure the identity folder exists. Save creates it, and Remove only
    /// writes after finding an entry, which implies the folder is already there.
    /// </summary>
    private void SaveIndex(string identity, Dictionary<string, Entry> index)
    {
        var file = Path.Combine(Dir(identity), "index.json");
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(index, Json));
        File.Move(file + ".tmp", file, true);
    }

    public void Save(string identity, string bucket, string key, byte[] bytes)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Dir(identity));
            var name = Name(bucket, key);
            var path = Path.Combine(Dir(identity), name);
            // The object is replaced before the index is updated. If this stops midway, the new
            // bytes sit beside the old checksum, and TryRead rejects them instead of returning
            // mismatched data.
            File.WriteAllBytes(path + ".tmp", bytes);
            File.Move(path + ".tmp", path, true);
            var index = Index(identity);
            index[name] = new Entry(Convert.ToHexStringLower(SHA256.HashData(bytes)), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            SaveIndex(identity, index);
        }
    }

    public void Remove(string identity, string bucket, string key)
    {
        lock (Gate)
        {
            var name = Name(bucket, key);
            var index = Index(identity);
            // A key with no index entry leaves the disk untouched.
            if (index.Remove(name))
            {
                File.Delete(Path.Combine(Dir(identity), name));
                SaveIndex(identity, index);
            }
        }
    }

    /// <summary>Объект из копии с временем записи; null — копии нет или она не сходится с суммой.</summary>
    public (byte[] Bytes, long SavedAt)? TryRead(string identity, string bucket, string key)
    {
        lock (Gate)
        {
            var name = Name(bucket, key);
            var path = Path.Combine(Dir(identity), name);
            if (!Index(identity).TryGetValue(name, out var entry) || !File.Exists(path))
            {
                return null;
            }
            // The whole file is read and rehashed on every read, so a damaged or half-written file
            // is never returned.
            var bytes = File.ReadAllBytes(path);
            return Convert.ToHexStringLower(SHA256.HashData(bytes)) == entry.Sha256 ? (bytes, entry.SavedAt) : null;
        }
    }

    /// <summary>
    /// Every subfolder of the root counts as an identity. Damaged counts index entries whose file
    /// is missing or fails its checksum. For example, three entries with one file deleted give
    /// Objects 3, Damaged 1. LatestAt is null for an empty index.
    /// </summary>
    public IReadOnlyList<WorkingSet> WorkingSets()
    {
        lock (Gate)
        {
            if (!Directory.Exists(_root))
            {
                return [];
            }
            var sets = new List<WorkingSet>();
            foreach (var dir in Directory.EnumerateDirectories(_root))
            {
                var identity = Path.GetFileName(dir);
                var index = Index(identity);
                var damaged = index.Count(e =>
                {
                    var path = Path.Combine(dir, e.Key);
                    return !File.Exists(path) || Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path))) != e.Value.Sha256;
                });
                sets.Add(new WorkingSet(identity, index.Count, damaged, index.Count == 0 ? null : index.Values.Max(e => e.SavedAt)));
            }
            return sets;
        }
    }

    /// <summary>
    /// Nothing stays open between calls, since each operation opens and closes its files itself.
    /// </summary>
    public void Dispose()
    {
    }
}

/// <summary>Копия, привязанная к текущему входу: объекты читаются и пишутся в папку его владельца.</summary>
public sealed class SessionLocalCopy(LocalCopy copy, PosSessionView view, ICoreLog? log)
{
    /// <summary>
    /// Current stays null until BindCurrentAsync runs. While it is null, Save and Remove are
    /// ignored and TryRead returns null.
    /// </summary>
    public CacheIdentity? Current { get; private set; }

    /// <summary>Привязывает копию к текущему входу (после входа, смены владельца или режима станции).</summary>
    public async Task BindCurrentAsync()
    {
        // The binding persists until this method runs again. If a new login is not rebound, writes
        // still go to the previous owner's folder.
        Current = await CacheIdentity.CurrentAsync(view);
        log?.Info("local-copy", Current is null ? "копия без входа" : "копия " + Current.Key());
    }

    public void Save(string bucket, string key, byte[] bytes)
    {
        if (Current is { } id)
        {
            copy.Save(id.Key(), bucket, key, bytes);
        }
    }

    public void Remove(string bucket, string key)
    {
        if (Current is { } id)
        {
            copy.Remove(id.Key(), bucket, key);
        }
    }

    public (byte[] Bytes, long SavedAt)? TryRead(string bucket, string key) =>
        Current is { } id ? copy.TryRead(id.Key(), bucket, key) : null;

    /// <summary>
    /// This runs on the thread pool because WorkingSets rehashes every stored file while holding
    /// the global lock.
    /// </summary>
    public Task<IReadOnlyList<WorkingSet>> WorkingSetsAsync() => Task.Run(copy.WorkingSets);
}

public static class LocalCopyRuntime
{
    /// <summary>
    /// The copy lives in a "copy" folder under the app data root, with owner folders directly
    /// beneath it.
    /// </summary>
    public static LocalCopy Open(AppDataLayout layout, ICoreLog? log = null) => new(Path.Combine(layout.Root, "copy"), log);

    public static SessionLocalCopy Port(LocalCopy copy, PosSessionView view, ICoreLog? log) => new(copy, view, log);
}
