using System.Diagnostics;

namespace Garvora.Core.SupportDiag;

/// <summary>
/// Пульс потока интерфейса: таймер в этом потоке тикает с периодом, запаздывание тика — время, когда
/// поток был занят. Пока окно на переднем плане, запаздывание идёт в журнал операцией <c>ui.lag</c>,
/// а больше <see cref="StallMs"/> — ещё и событием <c>ui.stall</c>.
/// </summary>
public sealed class DiagUiHeartbeat : IDisposable
{
    /// <summary>С этого запаздывания (мс) поток считается зависшим.</summary>
    public const double StallMs = 250;

    private readonly Func<long> _now;
    private readonly Action<double>? _lag;
    private readonly TimeSpan _period;
    private readonly IDisposable _timer;
    private long _last;
    private volatile bool _foreground;

    /// <param name="schedule">Запускает таймер потока интерфейса с периодом и тиком; Dispose останавливает.</param>
    /// <param name="now">Часы в тиках <see cref="Stopwatch"/>; null — <see cref="Stopwatch.GetTimestamp"/>.</param>
    /// <param name="lag">Куда сообщать запаздывание (мс); null — в журнал диагностики.</param>
    /// <param name="periodMs">Период пульса.</param>
    public DiagUiHeartbeat(Func<TimeSpan, Action, IDisposable> schedule, Func<long>? now, Action<double>? lag, int periodMs)
    {
        _now = now ?? Stopwatch.GetTimestamp;
        _lag = lag;
        _period = TimeSpan.FromMilliseconds(periodMs);
        _last = _now();
        _timer = schedule(_period, Tick);
    }

    public void SetForeground(bool foreground)
    {
        _foreground = foreground;
        // The time spent in the background is not a stall: counting starts again.
        _last = _now();
    }

    private void Tick()
    {
        var now = _now();
        var lag = Stopwatch.GetElapsedTime(_last, now).TotalMilliseconds - _period.TotalMilliseconds;
        _last = now;
        if (!_foreground)
        {
            return;
        }

        lag = Math.Max(0, lag);
        if (_lag is not null)
        {
            _lag(lag);
            return;
        }

        DiagJournal.Op("ui.lag", lag);
        if (lag >= StallMs)
        {
            DiagJournal.Event("ui.stall", $"поток интерфейса занят {lag:0} мс", lag);
        }
    }

    public void Dispose() => _timer.Dispose();
}
