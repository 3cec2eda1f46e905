/*
 * Keeps the latest resource sample and a live budget profile, and republishes the budget whenever
 * a fresh sample changes it. The timer, SetRender, SetForeground, Kick and NotifySleep all funnel
 * into Sample. Under one lock, Sample takes a probe sample, derives a budget and, if it differs
 * from the current one, stores it with the next revision. The Changed event is raised after the
 * lock is released. The constructor takes a first sample synchronously. Periodic sampling begins
 * only after Start, and after Dispose the timer is cleared so that period ticks return without
 * sampling.
 */
using System.Diagnostics;
using System.Globalization;
using Garvora.Core.Resources;
using Garvora.Core.Support;

namespace Garvora.Platform.Linux.Resources;

/// <summary>
/// Снимает ресурсы раз в <see cref="Period"/> и по толчкам (экран, масштаб, передний план, выход из
/// сна), пересчитывает бюджет и сообщает о его смене через <see cref="Profile"/>. Выход из сна
/// замечается и без logind: время с загрузки ушло дальше монотонных часов.
/// </summary>
public sealed class LinuxResourceSampler : IDisposable
{
    public static readonly TimeSpan Period = TimeSpan.FromSeconds(15);

    /// <summary>Столько сна между снимками считается выходом из сна.</summary>
    private static readonly TimeSpan SleepGap = TimeSpan.FromSeconds(5);

    private readonly LinuxResourceProbe _probe;
    private readonly ICoreLog _log;
    /// <summary>
    /// When null, Clock returns null and sleep detection by uptime is off.
    /// </summary>
    private readonly Func<TimeSpan>? _uptime;
    private readonly Lock _lock = new();
    private readonly LiveProfile _profile;
    private LinuxRenderFacts _render = LinuxRenderFacts.Unknown;
    private bool _foreground = true;
    private Timer? _timer;
    /// <summary>
    /// Boot uptime and Stopwatch timestamp at the last sample; their drift apart reveals a suspend.
    /// </summary>
    private (TimeSpan Uptime, long Mono)? _clock;
    private LinuxResourceSample _last;

    public LinuxResourceSampler(LinuxResourceProbe probe, ICoreLog log, Func<TimeSpan>? uptime = null)
    {
        _probe = probe;
        _log = log;
        _uptime = uptime;
        _last = probe.Sample(_render, _foreground);
        // The first budget carries revision 1; every later change increments it.
        _profile = new LiveProfile(ResourceBudget.For(_last.Snapshot, 1));
        _clock = Clock();
    }

    public IResourceProfile Profile => _profile;

    public LinuxResourceSample Last
    {
        get { using (_lock.EnterScope()) return _last; }
    }

    /// <summary>Время с загрузки из /proc/uptime (идёт и во сне); null при сбое чтения.</summary>
    public static Func<TimeSpan> ProcUptime(LinuxProcSource source) => () =>
        source.Read("/proc/uptime")?.Split(' ')[0] is { } s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? TimeSpan.FromSeconds(v)
            : TimeSpan.Zero;

    /// <summary>Запускает периодические снимки.</summary>
    public LinuxResourceSampler Start()
    {
        // ??= keeps a repeated Start from creating a second timer; the first tick comes one Period
        // after the call.
        _timer ??= new Timer(_ => Sample("period"), null, Period, Period);
        return this;
    }

    public void SetRender(LinuxRenderFacts facts)
    {
        using (_lock.EnterScope())
        {
            _render = facts;
        }

        // Samples even when the facts are equal; only a budget change is published.
        Sample("render");
    }

    public void SetForeground(bool foreground)
    {
        using (_lock.EnterScope())
        {
            // An unchanged foreground state triggers no sample.
            if (_foreground == foreground)
            {
                return;
            }

            _foreground = foreground;
        }

        Sample(foreground ? "foreground" : "background");
    }

    /// <summary>Внеочередной снимок по причине <paramref name="trigger"/>.</summary>
    public void Kick(string trigger) => Sample(trigger);

    /// <summary>Сон системы (logind): после пробуждения — новый снимок.</summary>
    public void NotifySleep(bool sleeping)
    {
        if (sleeping)
        {
            _log.Info("resource", "система засыпает");
            return;
        }

        // Going to sleep is only logged; the sample waits for the wake.
        Sample("resume");
    }

    internal void Sample(string trigger)
    {
        ResourceBudget? previous = null;
        ResourceBudget? next = null;
        using (_lock.EnterScope())
        {
            // A timer tick that arrives after Dispose has cleared the timer does nothing.
            if (_timer is null && trigger == "period")
            {
                return;
            }

            var clock = Clock();
            // Uptime keeps counting through a suspend while the monotonic Stopwatch does not. If
            // uptime moved 65 s but the Stopwatch moved 15 s, the 50 s gap exceeds SleepGap and
            // the tick is reported as "resume".
            if (trigger == "period" && _clock is { } was && clock is { } now
                && now.Uptime - was.Uptime - Stopwatch.GetElapsedTime(was.Mono, now.Mono) > SleepGap)
            {
                trigger = "resume";
            }

            _clock = clock;
            _last = _probe.Sample(_render, _foreground);
            var current = _profile.Current;
            // The budget is built with the current revision so that SameAs compares content; a new
            // revision is assigned only on a change.
            var budget = ResourceBudget.For(_last.Snapshot, current.Revision);
            if (!budget.SameAs(current))
            {
                previous = current;
                next = budget with { Revision = current.Revision + 1 };
                _profile.Current = next;
            }
        }

        // The event is raised outside the lock, so handlers do not hold up other samplers or
        // readers of Last.
        if (next is not null)
        {
            _log.Info("resource", $"бюджет r{next.Revision} ({trigger})");
            _profile.Raise(previous!, next);
        }
    }

    /// <summary>
    /// Pairs the uptime reading with a Stopwatch timestamp taken right after it.
    /// </summary>
    private (TimeSpan Uptime, long Mono)? Clock() => _uptime is null ? null : (_uptime(), Stopwatch.GetTimestamp());

    public void Dispose()
    {
        using (_lock.EnterScope())
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <summary>
    /// Holds the budget that Sample swaps under its lock and raises Changed on its behalf.
    /// </summary>
    private sealed class LiveProfile(ResourceBudget current) : IResourceProfile
    {
        public ResourceBudget Current { get; set; } = current;

        public event EventHandler<ResourceProfileChangedEventArgs>? Changed;

        public void Raise(ResourceBudget previous, ResourceBudget next) => Changed?.Invoke(this, new ResourceProfileChangedEventArgs(previous, next));
    }
}
