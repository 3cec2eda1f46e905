using System.Diagnostics;

namespace Garvora.Core.SupportDiag;

/// <summary>Итог замера кадров: сколько пришло за срок и интервалы между ними.</summary>
public sealed record DiagFrameStats(string Why, int Frames, TimeSpan Duration, double Fps, double MeanMs, double P95Ms, double MaxMs);

/// <summary>Замер кадров композитора: считает вызовы кадра за срок и пишет итог в журнал диагностики.</summary>
public static class DiagFrameProbe
{
    /// <param name="start">Начинает цепочку кадров; каждому кадру вызывать переданное действие.</param>
    /// <param name="stop">Останавливает цепочку, получает итог.</param>
    public static async Task<DiagFrameStats> RunAsync(Action<Action> start, Action<DiagFrameStats> stop, TimeSpan duration, string why)
    {
        var stamps = new List<long>();
        var begin = Stopwatch.GetTimestamp();
        start(() =>
        {
            lock (stamps)
            {
                stamps.Add(Stopwatch.GetTimestamp());
            }
        });
        await Task.Delay(duration).ConfigureAwait(false);

        long[] frames;
        lock (stamps)
        {
            frames = stamps.ToArray();
        }

        var stats = Measure(why, frames, Stopwatch.GetElapsedTime(begin));
        stop(stats);
        DiagJournal.Event("ui.frames", $"{why}: {stats.Frames} кадров, {stats.Fps:0.#}/с, p95 {stats.P95Ms:0.#} мс, max {stats.MaxMs:0.#} мс", stats.Fps);
        return stats;
    }

    internal static DiagFrameStats Measure(string why, IReadOnlyList<long> frames, TimeSpan duration)
    {
        var gaps = new List<double>();
        for (var i = 1; i < frames.Count; i++)
        {
            gaps.Add(Stopwatch.GetElapsedTime(frames[i - 1], frames[i]).TotalMilliseconds);
        }

        gaps.Sort();
        var fps = duration > TimeSpan.Zero ? frames.Count / duration.TotalSeconds : 0;
        return gaps.Count == 0
            ? new DiagFrameStats(why, frames.Count, duration, fps, 0, 0, 0)
            : new DiagFrameStats(why, frames.Count, duration, fps, gaps.Average(),
                gaps[Math.Min(gaps.Count - 1, (int)Math.Ceiling(gaps.Count * 0.95) - 1)], gaps[^1]);
    }
}
