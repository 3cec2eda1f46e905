/*
 * Sends journal commands one at a time in journal order, each to the first transport whose prefix
 * matches its route. A background loop runs one drain pass and then waits until Kick is called or
 * the retry interval runs out. A pass ends early on Offline or AuthRequired, so later commands
 * never overtake one that is waiting. A separate semaphore keeps the loop's passes and direct
 * calls to DrainOnceAsync from overlapping.
 */
using Garvora.Core.Support;

namespace Garvora.Sync;

/// <summary>
/// Досылка журнала: берёт записи по порядку и отдаёт транспорту по префиксу маршрута. Пока облако не
/// отвечает, очередь стоит (порядок команд важен) и повторяется по таймеру или по <see cref="Kick"/>.
/// </summary>
public sealed class SyncEngine : IDisposable
{
    /// <summary>
    /// Passed to the journal's ApplyAsync with each outcome as its quarantine threshold.
    /// </summary>
    private const int QuarantineAfter = 50;
    private readonly CommandJournal _journal;
    private readonly IReadOnlyList<(string Prefix, ICommandTransport Transport)> _transports;
    private readonly TimeSpan _retry;
    private readonly ICoreLog? _log;
    /// <summary>
    /// Its maximum count of 1 means several kicks between passes collapse into a single wake-up.
    /// </summary>
    private readonly SemaphoreSlim _kick = new(0, 1);
    private readonly SemaphoreSlim _drain = new(1, 1);
    private readonly CancellationTokenSource _life = new();
    private Task? _loop;

    public SyncEngine(CommandJournal journal, IReadOnlyList<(string Prefix, ICommandTransport Transport)> transports, TimeSpan retry, ICoreLog? log = null)
    {
        _journal = journal;
        _transports = transports;
        _retry = retry;
        _log = log;
    }

    public CommandJournal Journal => _journal;

    public void Start() => _loop ??= Task.Run(LoopAsync);

    /// <summary>Будит досылку сейчас, не дожидаясь таймера.</summary>
    public void Kick()
    {
        // Two callers can both see zero; the second Release then throws SemaphoreFullException,
        // which is ignored because one wake-up is already pending.
        if (_kick.CurrentCount == 0)
        {
            try
            {
                _kick.Release();
            }
            catch (SemaphoreFullException)
            {
            }
        }
    }

    private async Task LoopAsync()
    {
        while (!_life.IsCancellationRequested)
        {
            try
            {
                await DrainOnceAsync(_life.Token);
                // A timeout and a kick lead to the same thing: the next iteration drains again.
                await _kick.WaitAsync(_retry, _life.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception e)
            {
                _log?.Warn("sync", "досылка журнала", e);
            }
        }
    }

    /// <summary>Один проход: шлёт записи, пока облако их принимает; true — очередь пуста.</summary>
    public async Task<bool> DrainOnceAsync(CancellationToken ct)
    {
        // Serializes passes so that two passes never send the same next pending record at the same
        // time.
        await _drain.WaitAsync(ct);
        try
        {
            while (await _journal.NextPendingAsync() is { } record)
            {
                ct.ThrowIfCancellationRequested();
                /// <summary>
                /// Routes are matched in list order with an ordinal prefix test; when nothing
                /// matches, the default tuple yields a null Transport.
                /// </summary>
                var transport = _transports.FirstOrDefault(t => record.Route.StartsWith(t.Prefix, StringComparison.Ordinal)).Transport;
                var outcome = transport is null
                    ? new CommandOutcome(CommandResult.Rejected, null, "нет транспорта для " + record.Route)
                    : await transport.SendAsync(record, ct);
                /// <summary>
                /// The outcome is recorded first, so the attempt is logged even when the pass then
                /// stops.
                /// </summary>
                await _journal.ApplyAsync(record, outcome, QuarantineAfter);
                /// <summary>
                /// Only these two results end the pass with the record still first in line; other
                /// results move on to the next pending record.
                /// </summary>
                if (outcome.Result is CommandResult.Offline or CommandResult.AuthRequired)
                {
                    return false;
                }
            }
            _journal.SetLink(false, false);
            return true;
        }
        finally
        {
            _drain.Release();
        }
    }

    public void Dispose()
    {
        _life.Cancel();
        try
        {
            // Waits at most 2 seconds for the loop, which returns once cancellation reaches its
            // wait.
            _loop?.Wait(TimeSpan.FromSeconds(2));
        }
        catch (AggregateException)
        {
        }
        _life.Dispose();
    }
}
