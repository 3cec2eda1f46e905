/*
 * Turns logind's PrepareForSleep signal on the system bus into onSleep callbacks. Start returns
 * null when no bus address is given. Otherwise it creates the watcher, begins subscribing in the
 * background without waiting, and returns the watcher at once so the caller owns its disposal. A
 * failure to connect or to add the match is logged as a warning and never reaches the caller.
 */
using Garvora.Core.Support;
using Tmds.DBus.Protocol;

namespace Garvora.Platform.Linux.Resources;

/// <summary>Сон и пробуждение системы по сигналу logind <c>PrepareForSleep</c> на системной шине.
/// Без шины или logind пишет в журнал и ничего не отслеживает.</summary>
public sealed class LogindSleepWatcher : IDisposable
{
    private readonly Connection _connection;
    private IDisposable? _match;

    private LogindSleepWatcher(Connection connection) => _connection = connection;

    /// <summary>Подписывается на сигнал; <paramref name="onSleep"/> получает true перед сном и false
    /// после пробуждения. Null — шины нет.</summary>
    public static IDisposable? Start(Action<bool> onSleep, ICoreLog log, string? systemBus)
    {
        if (string.IsNullOrEmpty(systemBus))
        {
            log.Info("resource", "системной шины нет: сон не отслеживается");
            return null;
        }

        var watcher = new LogindSleepWatcher(new Connection(systemBus));
        // Not awaited: SubscribeAsync catches its own failures, so nothing is lost by discarding
        // the task.
        _ = watcher.SubscribeAsync(onSleep, log);
        return watcher;
    }

    private async Task SubscribeAsync(Action<bool> onSleep, ICoreLog log)
    {
        try
        {
            await _connection.ConnectAsync().ConfigureAwait(false);
            var rule = new MatchRule
            {
                Type = MessageType.Signal,
                Interface = "org.freedesktop.login1.Manager",
                Member = "PrepareForSleep",
                Path = "/org/freedesktop/login1",
            };
            // The signal body is a single bool, true before sleep and false after wake; deliveries
            // with an error are dropped.
            _match = await _connection.AddMatchAsync(
                rule,
                static (Message message, object? _) => message.GetBodyReader().ReadBool(),
                (Exception? error, bool sleeping, object? _, object? _) =>
                {
                    if (error is null)
                    {
                        onSleep(sleeping);
                    }
                },
                null, null, false, ObserverFlags.None).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            log.Warn("resource", "logind недоступен: сон не отслеживается", e);
        }
    }

    public void Dispose()
    {
        // _match is still null if the subscription has not finished or has failed.
        _match?.Dispose();
        _connection.Dispose();
    }
}
