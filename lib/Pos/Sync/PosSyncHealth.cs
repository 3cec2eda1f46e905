/*
 * Builds a delivery-health snapshot from the sync journal, ranks the one step a person should
 * take, and turns both into attention-bar lines. FromJournal drops rejected and conflicting
 * records, so only commands still expected to be delivered count as pending. NextStep checks, in
 * order, disk space, an empty queue, sign-in, then reachability and the autonomy window. Lines
 * renders the pending count, the last cloud reply and the step text through PosText keys. Times
 * are milliseconds on one clock, compared with nowMs.
 */
using Garvora.Sync;

namespace Garvora.Pos.Sync;

/// <summary>
/// Сводка здоровья доставки кассы: сколько и с каких пор ждёт в журнале, когда облако отвечало, сколько
/// осталось автономного окна и места на диске — и какой шаг нужен человеку.
/// </summary>
public static class PosSyncHealth
{
    /// <summary>Ожидание дольше этого — повод заглянуть.</summary>
    public const long SlowMs = 15 * 60 * 1000L;
    /// <summary>Ожидание дольше этого без облака — данные под угрозой.</summary>
    public const long StaleMs = 24 * 60 * 60 * 1000L;
    /// <summary>Меньше этого свободного места — журнал может не записаться.</summary>
    public const long LowDiskBytes = 200L * 1024 * 1024;

    public enum Tone { Ok, Info, Warn, Bad }

    /// <summary>
    /// NeedsAttention is true for both Delay and Data.
    /// </summary>
    public enum Risk { None, Delay, Data }

    /// <summary>Автономное окно станции: "none" — станции нет, "ready" — действует, "clock" — часам нельзя верить.</summary>
    public sealed record Window(string State, long? ExpiresAt, long? SyncUntil);

    public sealed record Storage(long? FreeBytes, long? JournalBytes);

    public sealed record Snapshot(
        long AsOfMs,
        IReadOnlyList<CommandRecord> Pending,
        bool AuthRequired,
        long? LastReplyAt,
        string? LocationId,
        string DeviceId,
        string Platform,
        IReadOnlySet<string>? BridgeHeld,
        Window Autonomy,
        Storage Disk)
    {
        /// <summary>
        /// Null only when nothing is pending; NextStep dereferences it once Pending is known to be
        /// non-empty.
        /// </summary>
        public long? OldestPendingAt => Pending.Count == 0 ? null : Pending.Min(r => r.CreatedAt);
    }

    /// <summary>Что делать: риск и шаг ("none", "sign-in", "connect", "disk", "wait", "clock").</summary>
    public sealed record Next(Risk Risk, string Step);

    public sealed record Line(string Tag, string Text, Tone Tone);

    /// <summary>
    /// An unprovisioned station gives "none" and ignores the bundle times; an uncertain clock gives
    /// "clock" and still keeps them.
    /// </summary>
    public static Window WindowOf(bool provisioned, long? bundleExp, long? bundleSyncUntil, bool clockUncertain) =>
        !provisioned ? new Window("none", null, null) : new Window(clockUncertain ? "clock" : "ready", bundleExp, bundleSyncUntil);

    public static Storage StorageOf(long? freeBytes, long? journalBytes) => new(freeBytes, journalBytes);

    /// <summary>Снимок по журналу (null — журнал не прочитан: ждущих не видно).</summary>
    public static Snapshot FromJournal(
        IReadOnlyList<CommandRecord>? records, SyncStatus status, long nowMs, string? locationId, string deviceId, string platform,
        IReadOnlySet<string>? bridgeHeld, long? lastReplyAt, Window autonomy, Storage disk) =>
        new(nowMs, records?.Where(r => r.State != CommandState.Rejected && r.State != CommandState.Conflict).ToList() ?? [],
            status.AuthRequired, lastReplyAt ?? status.LastAcceptedAt, locationId, deviceId, platform, bridgeHeld, autonomy, disk);

    /// <summary>
    /// Low disk wins over everything, even an empty queue: 150 MB free gives Data with "disk",
    /// whatever is pending.
    /// </summary>
    public static Next NextStep(Snapshot s, bool reachable, long nowMs)
    {
        if (s.Disk.FreeBytes is { } free && free < LowDiskBytes)
        {
            return new Next(Risk.Data, "disk");
        }
        // With an empty queue no sign-in step is given here, even when AuthRequired is set.
        if (s.Pending.Count == 0)
        {
            return new Next(Risk.None, "none");
        }
        if (s.AuthRequired)
        {
            return new Next(Risk.Delay, "sign-in");
        }
        // Non-null here because Pending was checked to be non-empty above.
        var waited = nowMs - s.OldestPendingAt!.Value;
        if (!reachable)
        {
            // Unreachable with an untrusted clock is Data risk, since the window deadline cannot
            // be judged.
            if (s.Autonomy.State == "clock")
            {
                return new Next(Risk.Data, "clock");
            }
            // SyncUntil takes precedence over ExpiresAt. With neither set, lateness falls back to
            // 24 hours of waiting: a command 25 hours old gives Data and one 2 hours old gives
            // Delay.
            var windowEnds = s.Autonomy.SyncUntil ?? s.Autonomy.ExpiresAt;
            var late = windowEnds is { } end ? nowMs >= end : waited >= StaleMs;
            return new Next(late ? Risk.Data : Risk.Delay, "connect");
        }
        // When reachable, only waiting of 15 minutes or more counts: 10 minutes gives no step, 20
        // minutes gives Delay with "wait".
        return waited >= SlowMs ? new Next(Risk.Delay, "wait") : new Next(Risk.None, "none");
    }

    public static bool NeedsAttention(Next next) => next.Risk != Risk.None;

    /// <summary>Строки для полосы внимания (тексты по ключам таблицы кассы).</summary>
    public static IReadOnlyList<Line> Lines(Snapshot s, Next next, PosText text, Func<long, string> time, Func<long, string> date)
    {
        var lines = new List<Line>();
        // Added only when something is pending, and drawn as Bad when the risk is Data.
        if (s.OldestPendingAt is { } oldest)
        {
            lines.Add(new Line("pos-sync-health-pending", text.Format("SyncHealthPending", ("count", s.Pending.Count), ("since", time(oldest))),
                next.Risk == Risk.Data ? Tone.Bad : Tone.Warn));
        }
        // The reply line is always present, with a separate text when the cloud has never replied.
        lines.Add(s.LastReplyAt is { } reply
            ? new Line("pos-sync-health-reply", text.Format("SyncHealthLastReply", ("time", time(reply))), Tone.Info)
            : new Line("pos-sync-health-reply", text["SyncHealthNoReply"], Tone.Info));
        // Step "none" adds no step line.
        switch (next.Step)
        {
            case "sign-in":
                lines.Add(new Line("pos-sync-health-step", text["SyncHealthSignIn"], Tone.Warn));
                break;
            case "connect":
                // Same deadline precedence as NextStep, shown as a date when known.
                var until = s.Autonomy.SyncUntil ?? s.Autonomy.ExpiresAt;
                lines.Add(new Line("pos-sync-health-step", until is { } u
                    ? text.Format("SyncHealthConnectBy", ("until", date(u)))
                    : text["SyncHealthConnect"], next.Risk == Risk.Data ? Tone.Bad : Tone.Warn));
                break;
            case "clock":
                lines.Add(new Line("pos-sync-health-step", text["SyncHealthClock"], Tone.Bad));
                break;
            case "disk":
                // Free space is shown in whole MiB by integer division: 150,000,000 bytes shows as
                // 143.
                lines.Add(new Line("pos-sync-health-step", text.Format("SyncHealthDisk", ("free", (s.Disk.FreeBytes ?? 0) / (1024 * 1024))), Tone.Bad));
                break;
            case "wait":
                lines.Add(new Line("pos-sync-health-step", text["SyncHealthSlow"], Tone.Warn));
                break;
        }
        return lines;
    }
}
