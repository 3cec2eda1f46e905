using Garvora.Core.Support;

namespace Garvora.Pos;

/// <summary>Запись в журнал кассы с уровнем заказа (те же уровни, что у журнала ядра).</summary>
public static class OrderLog
{
    public enum Level
    {
        Debug,
        Info,
        Warn,
        Error,
    }

    public static void Log(this ICoreLog log, Level level, string category, string message) =>
        log.Write(level switch
        {
            Level.Debug => CoreLogLevel.Debug,
            Level.Info => CoreLogLevel.Info,
            Level.Warn => CoreLogLevel.Warn,
            _ => CoreLogLevel.Error,
        }, category, message);
}
