/*
 * Turns journal records into rows for the status screen, in the order they arrive. Rejected,
 * Conflict and Quarantined map to kinds of the same name, and every other state, Pending included,
 * shows as Waiting.
 */
namespace Garvora.Sync;

public enum SyncQueueKind
{
    Waiting,
    Rejected,
    Conflict,
    Quarantined,
}

/// <summary>Строка очереди синхронизации на экране состояния.</summary>
public sealed record SyncQueueItem(string OperationId, string Route, SyncQueueKind Kind, string? Error, int Attempts, long CreatedAt);

public static class SyncQueueView
{
    /// <summary>Записи журнала как строки экрана, в порядке очереди.</summary>
    public static IReadOnlyList<SyncQueueItem> Items(IReadOnlyList<CommandRecord> records) => records
        .Select(r => new SyncQueueItem(r.OperationId, r.Route, r.State switch
        {
            CommandState.Rejected => SyncQueueKind.Rejected,
            CommandState.Conflict => SyncQueueKind.Conflict,
            CommandState.Quarantined => SyncQueueKind.Quarantined,
            _ => SyncQueueKind.Waiting,
        }, r.Error, r.Attempts, r.CreatedAt))
        .ToList();
}
