/*
 * Builds the register's share of support diagnostics and hands it to DiagController, which talks
 * to the cloud staff API and keeps its files in the support folder under the data root. The
 * controller calls back into this class for three things: the register part (version, device, OS,
 * diagnostic journal, tail of pos.log), whether a bridge is known, and the bridge part read from
 * the bridge's devices and fiscal-status endpoints. Disposing this object disposes the controller.
 */
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Core.SupportDiag;
using Garvora.Print.Bridge;

namespace Garvora.Pos.App.Session;

/// <summary>
/// Диагностика поддержки в сессии кассы: контроллер ядра над API облака, часть кассы (версия, журнал
/// диагностики, хвост pos.log) и часть моста (его устройства и состояние кассового аппарата).
/// </summary>
public sealed class PosSupportDiag : IDisposable
{
    /// <summary>Сколько хвоста pos.log уходит в поддержку.</summary>
    private const int LogTail = 256 * 1024;

    private readonly PosSession _session;

    public PosSupportDiag(PosSession session)
    {
        _session = session;
        Controller = new DiagController(session.StaffApi, session.DeviceId, PosPart, BridgeKnown, BridgePartAsync,
            Path.Combine(session.DataRoot, "support"), session.Log);
    }

    public DiagController Controller { get; }

    /// <summary>Касса занята — запросы поддержки отклоняются сами.</summary>
    public Func<bool>? Busy
    {
        // The flag lives on the controller itself; this property only forwards it.
        get => Controller.Busy;
        set => Controller.Busy = value;
    }

    /// <summary>
    /// A bridge counts as known when it is paired or a local port has been found; either one is
    /// enough.
    /// </summary>
    private bool BridgeKnown() => _session.Bridge.Pair.Value is not null || _session.Bridge.LocalPort.Value is not null;

    private JsonObject PosPart()
    {
        var journal = new JsonArray();
        // Times are written in round-trip O format so they keep their offset.
        foreach (var e in DiagJournal.Snapshot())
            journal.Add(new JsonObject { ["at"] = e.At.ToString("O"), ["kind"] = e.Kind, ["name"] = e.Name, ["text"] = e.Text, ["value"] = e.Value });
        return new JsonObject
        {
            ["version"] = Program.Version,
            ["device"] = _session.DeviceId,
            ["os"] = Environment.OSVersion.VersionString,
            ["journal"] = journal,
            ["log"] = Tail(Path.Combine(_session.DataRoot, "pos.log")),
        };
    }

    private static string? Tail(string path)
    {
        try
        {
            // ReadWrite sharing lets the file open even while a writer still holds it.
            using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Reading starts 262,144 bytes before the end, or at the beginning for smaller files.
            // The cut falls at a byte position, not at a line boundary.
            f.Seek(Math.Max(0, f.Length - LogTail), SeekOrigin.Begin);
            using var r = new StreamReader(f, Encoding.UTF8);
            return r.ReadToEnd();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A missing or unreadable log gives null, and the report goes on without it.
            return null;
        }
    }

    /// <summary>Устройства моста и состояние кассового аппарата; null — мост не ответил.</summary>
    private async Task<JsonObject?> BridgePartAsync(CancellationToken ct)
    {
        var part = new JsonObject();
        foreach (var (name, path) in new[] { ("devices", "/devices"), ("fiscal", "/fiscal/status") })
        {
            var location = _session.CurrentLocation?.Id;
            // Tries the local connection first and falls back to the LAN route only when it got no
            // answer; each attempt has a five-second limit.
            var reply = await _session.Bridge.LocalOpAsync(location, "GET", path, null, TimeSpan.FromSeconds(5), ct);
            if (reply is not BridgeHttpReply.Answered) reply = await _session.Bridge.LanOpAsync(location, "GET", path, null, TimeSpan.FromSeconds(5), ct);
            // If either endpoint gets no answer, the whole bridge part is null even when the other
            // endpoint answered.
            if (reply is not BridgeHttpReply.Answered a) return null;
            part[name] = new JsonObject { ["status"] = a.Status, ["body"] = a.Body };
        }
        return part;
    }

    public void Dispose() => Controller.Dispose();
}
