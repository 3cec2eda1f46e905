using System.Text;
using Garvora.Core.Support;

namespace Garvora.Core.Telemetry;

/// <summary>
/// Журнал устройства в облако: новые строки журнала приложения уходят порциями через очередь
/// отчётов. Место, до которого журнал уже поставлен в очередь, хранится в каталоге отчётов, так
/// что после перезапуска отправка продолжается с него.
/// </summary>
public sealed class DeviceLogs(ErrorTelemetry telemetry, string logPath, string directory, ICoreLog? log = null)
{
    /// <summary>Самая большая порция журнала в одном отчёте.</summary>
    internal const int ChunkBytes = 256 * 1024;

    private static readonly TimeSpan Period = TimeSpan.FromMinutes(5);

    private readonly Lock _lock = new();
    private Timer? _timer;

    private string CursorPath => Path.Combine(directory, "device-logs.cursor");

    /// <summary>Продолжает отправку с сохранённого места: сразу и затем раз в пять минут.</summary>
    public void Resume()
    {
        _timer ??= new Timer(_ => Ship(), null, TimeSpan.Zero, Period);
    }

    /// <summary>Ставит в очередь всё новое в журнале; возвращает число порций.</summary>
    internal int Ship()
    {
        using (_lock.EnterScope())
        {
            var chunks = 0;
            try
            {
                if (!File.Exists(logPath))
                {
                    return 0;
                }

                using var stream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                var offset = ReadCursor();
                // A shorter file than the saved place means the log was replaced: start it over.
                if (offset > stream.Length)
                {
                    offset = 0;
                }

                var buffer = new byte[ChunkBytes];
                while (offset < stream.Length)
                {
                    stream.Position = offset;
                    var read = stream.Read(buffer, 0, (int)Math.Min(ChunkBytes, stream.Length - offset));
                    // Only whole lines are sent; a line longer than a chunk goes cut.
                    var end = Array.LastIndexOf(buffer, (byte)'\n', read - 1) + 1;
                    if (end == 0)
                    {
                        if (read < ChunkBytes)
                        {
                            break;
                        }

                        end = read;
                    }

                    var report = telemetry.Base("log", "device-logs", "info", null);
                    report["offset"] = offset;
                    report["text"] = Encoding.UTF8.GetString(buffer, 0, end);
                    telemetry.Queue(report);
                    offset += end;
                    WriteCursor(offset);
                    chunks++;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                log?.Warn("device-logs", "журнал устройства не прочитан", e);
            }

            if (chunks > 0)
            {
                _ = telemetry.SendPendingAsync();
            }

            return chunks;
        }
    }

    private long ReadCursor()
        => File.Exists(CursorPath) && long.TryParse(File.ReadAllText(CursorPath).Trim(), out var v) && v >= 0 ? v : 0;

    private void WriteCursor(long offset)
    {
        Directory.CreateDirectory(directory);
        File.WriteAllText(CursorPath, offset.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}
