namespace Garvora.Core.Support;

/// <summary>Уровень строки журнала.</summary>
public enum CoreLogLevel
{
    Debug,
    Info,
    Warn,
    Error,
}

/// <summary>Журнал ядра: одна точка записи, приёмник решает сам, куда и как писать.</summary>
public interface ICoreLog
{
    void Write(CoreLogLevel level, string category, string message, Exception? error = null);

    void Info(string category, string message, Exception? error = null) => Write(CoreLogLevel.Info, category, message, error);

    void Warn(string category, string message, Exception? error = null) => Write(CoreLogLevel.Warn, category, message, error);

    void Error(string category, string message, Exception? error = null) => Write(CoreLogLevel.Error, category, message, error);
}

/// <summary>Короткие формы записи по уровню для переменных класса-журнала (у них члены интерфейса
/// по умолчанию не видны) и для явного вызова.</summary>
public static class CoreLogExtensions
{
    public static void Info(this ICoreLog log, string category, string message, Exception? error = null)
        => log.Write(CoreLogLevel.Info, category, message, error);

    public static void Warn(this ICoreLog log, string category, string message, Exception? error = null)
        => log.Write(CoreLogLevel.Warn, category, message, error);

    public static void Error(this ICoreLog log, string category, string message, Exception? error = null)
        => log.Write(CoreLogLevel.Error, category, message, error);
}
