using System.Diagnostics;
using System.Globalization;
using Garvora.Core.Support;

namespace Garvora.Core.SupportDiag;

/// <summary>Одна запись журнала диагностики.</summary>
/// <param name="Kind">log, gauge, op, event.</param>
public sealed record DiagEntry(DateTimeOffset At, string Kind, string Name, string Text, double? Value = null);

/// <summary>
/// Журнал диагностики для поддержки: последние строки журнала, замеры показателей и длительности
/// операций в памяти процесса (кольцо на <see cref="Capacity"/> записей). Пока не включён, ничего не
/// копит, и вызовы ничего не стоят.
/// </summary>
public static class DiagJournal
{
    public const int Capacity = 4000;

    /// <summary>Показатели снимаются раз в этот срок.</summary>
    public static readonly TimeSpan GaugePeriod = TimeSpan.FromSeconds(30);

    private static readonly Lock s_lock = new();
    private static readonly Queue<DiagEntry> s_entries = new();
    private static readonly Dictionary<string, Func<double?>> s_gauges = new();
    private static volatile bool s_enabled;
    private static Timer? s_timer;

    public static bool Enabled => s_enabled;

    /// <summary>Включает журнал на всё время процесса и запускает снятие показателей.</summary>
    public static void Enable()
    {
        using (s_lock.EnterScope())
        {
            if (s_enabled)
            {
                return;
            }

            s_enabled = true;
            s_timer = new Timer(_ => SampleGauges(), null, GaugePeriod, GaugePeriod);
        }
    }

    /// <summary>Регистрирует показатель; то же имя заменяет прежний. Null из функции — нет значения.</summary>
    public static void Gauge(string name, Func<double?> read)
    {
        using (s_lock.EnterScope())
        {
            s_gauges[name] = read;
        }
    }

    /// <summary>Длительность одной операции в миллисекундах.</summary>
    public static void Op(string name, double milliseconds)
    {
        if (s_enabled)
        {
            Add(new DiagEntry(DateTimeOffset.UtcNow, "op", name, "", milliseconds));
        }
    }

    /// <summary>Событие с текстом.</summary>
    public static void Event(string name, string text, double? value = null)
    {
        if (s_enabled)
        {
            Add(new DiagEntry(DateTimeOffset.UtcNow, "event", name, text, value));
        }
    }

    internal static void Add(DiagEntry entry)
    {
        using (s_lock.EnterScope())
        {
            s_entries.Enqueue(entry);
            while (s_entries.Count > Capacity)
            {
                s_entries.Dequeue();
            }
        }
    }

    /// <summary>Снимает все показатели сейчас; упавший показатель пропускается.</summary>
    public static void SampleGauges()
    {
        if (!s_enabled)
        {
            return;
        }

        KeyValuePair<string, Func<double?>>[] gauges;
        using (s_lock.EnterScope())
        {
            gauges = s_gauges.ToArray();
        }

        var now = DateTimeOffset.UtcNow;
        foreach (var (name, read) in gauges)
        {
            double? value;
            try
            {
                value = read();
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                Debug.WriteLine($"diag gauge {name}: {e.Message}");
                continue;
            }

            if (value is { } v)
            {
                Add(new DiagEntry(now, "gauge", name, v.ToString("0.###", CultureInfo.InvariantCulture), v));
            }
        }
    }

    /// <summary>Записи по порядку, старые первыми; это уходит в поддержку.</summary>
    public static IReadOnlyList<DiagEntry> Snapshot()
    {
        using (s_lock.EnterScope())
        {
            return s_entries.ToArray();
        }
    }
}

/// <summary>Журнал, который пишет в <paramref name="inner"/> и, пока журнал диагностики включён,
/// копирует строку туда.</summary>
public sealed class DiagJournalLog(ICoreLog inner) : ICoreLog
{
    public void Write(CoreLogLevel level, string category, string message, Exception? error = null)
    {
        inner.Write(level, category, message, error);
        if (DiagJournal.Enabled)
        {
            DiagJournal.Add(new DiagEntry(DateTimeOffset.UtcNow, "log", category,
                $"{level} {message}{(error is null ? "" : " — " + error.GetType().Name + ": " + error.Message)}"));
        }
    }
}
