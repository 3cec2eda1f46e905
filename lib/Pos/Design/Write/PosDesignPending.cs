/*
 * Keeps pending design edits on the device as one JSON file per owner, location and device. Put
 * serializes the draft, flags and actor and replaces the file through a temporary copy. Get, List
 * and Remove find files by the same sanitized path, and one lock serializes file access within a
 * store instance. Files that fail to parse read as absent.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Pos.Design.Model;
using Garvora.Pos.Design.Session;

namespace Garvora.Pos.Design.Write;

/// <summary>
/// Правка, ждущая на устройстве: отложенный черновик (Saved=false) или сохранённая, но ещё не
/// записанная в облако (Saved=true). NeedsPerson — запись упёрлась в чужое изменение или отказ
/// и ждёт решения человека; AtLimit — отказ по пределу профилей устройств (решение — лист предела).
/// </summary>
public sealed record PosDesignPending(PosDesignDraft Draft, bool Saved, bool NeedsPerson = false, PosDesignActor? Actor = null,
    bool AtLimit = false);

/// <summary>
/// Written is true when the edit reached the cloud file and false when it changed only locally.
/// </summary>
public sealed record PosDesignPendingChange(string Owner, string LocationId, string? DeviceId, bool Written);

/// Ожидающие правки владельца: по файлу на точку и устройство в каталоге устройства.
public sealed class PosDesignPendingStore
{
    private readonly string _dir;
    private readonly object _gate = new();

    public PosDesignPendingStore(string dir) => _dir = dir;

    /// <summary>
    /// Files come in ordinal name order, and unreadable ones are dropped, so the list can be
    /// shorter than the directory.
    /// </summary>
    public IReadOnlyList<PosDesignPending> List(string owner)
    {
        var dir = Path.Combine(_dir, Safe(owner));
        if (!Directory.Exists(dir)) return [];
        lock (_gate)
            return Directory.EnumerateFiles(dir, "*.json").Order(StringComparer.Ordinal)
                .Select(f => Read(File.ReadAllText(f))).OfType<PosDesignPending>().ToList();
    }

    public PosDesignPending? Get(string owner, string loc, string? deviceId)
    {
        var f = FileOf(owner, loc, deviceId);
        lock (_gate) return File.Exists(f) ? Read(File.ReadAllText(f)) : null;
    }

    public void Put(string owner, PosDesignPending p)
    {
        var f = FileOf(owner, p.Draft.LocationId, p.Draft.DeviceId);
        var o = new JsonObject
        {
            ["draft"] = p.Draft.ToJson(),
            ["saved"] = p.Saved,
            ["needsPerson"] = p.NeedsPerson,
            ["atLimit"] = p.AtLimit,
            ["actor"] = p.Actor is { } a ? new JsonObject { ["sub"] = a.Sub, ["name"] = a.Name, ["role"] = a.Role } : null,
        };
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(f)!);
            // Writing a .tmp file and moving it over the target keeps readers from seeing
            // half-written JSON, and List's *.json filter does not match the .tmp name.
            var tmp = f + ".tmp";
            File.WriteAllText(tmp, o.ToJsonString());
            File.Move(tmp, f, true);
        }
    }

    /// <summary>
    /// Returns false when there was no file, so callers raise a change only for a real removal.
    /// </summary>
    public bool Remove(string owner, string loc, string? deviceId)
    {
        var f = FileOf(owner, loc, deviceId);
        lock (_gate)
        {
            if (!File.Exists(f)) return false;
            File.Delete(f);
            return true;
        }
    }

    /// <summary>
    /// Missing flags read as false and a missing role as "none". Unparsable JSON, or a draft
    /// without a location and workspace, yields null.
    /// </summary>
    private static PosDesignPending? Read(string text)
    {
        try
        {
            var o = JsonNode.Parse(text) as JsonObject;
            if (PosDesignDraft.FromJson(o?["draft"]) is not { } d) return null;
            var a = o!["actor"] as JsonObject;
            return new PosDesignPending(d, o["saved"]?.GetValue<bool>() == true, o["needsPerson"]?.GetValue<bool>() == true,
                a is null ? null : new PosDesignActor(PosDesignJson.Str(a["sub"]), PosDesignJson.Str(a["name"]), PosDesignJson.Str(a["role"]) ?? "none"),
                o["atLimit"]?.GetValue<bool>() == true);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// For owner "a@b", location "L1" and no device, this gives a_b/L1__-.json under the store
    /// directory.
    /// </summary>
    private string FileOf(string owner, string loc, string? deviceId) =>
        Path.Combine(_dir, Safe(owner), Safe(loc) + "__" + Safe(deviceId ?? "-") + ".json");

    private static string Safe(string s) => string.Concat(s.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_'));
}
