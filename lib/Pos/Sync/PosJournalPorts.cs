using System.Text.Json.Nodes;
using Garvora.Pos.Money;
using Garvora.Sync;

namespace Garvora.Pos.Sync;

/// <summary>Что контроллер заказа спрашивает у журнала синхронизации.</summary>
public static class PosJournalPorts
{
    /// <summary>
    /// Есть ли в журнале ещё не принятая облаком команда по заказу (тело с его orderId): оплата по нему могла пройти,
    /// но облако об этом не знает. Досылки нет — false.
    /// </summary>
    public static Func<string, CancellationToken, Task<bool>> PaymentUncertainOf(Func<SyncEngine?> engine) =>
        async (orderId, ct) =>
        {
            if (engine() is not { } e) return false;
            foreach (var r in await e.Journal.SnapshotAsync())
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    if (JsonNode.Parse(r.Body) is JsonObject body && (string?)body["orderId"] == orderId) return true;
                }
                catch (System.Text.Json.JsonException)
                {
                }
            }
            return false;
        };
}

/// <summary>Команды смены (rpc:cash-shift) через журнал синхронизации.</summary>
public sealed class ShiftJournalCommands(ShiftJournal shifts)
{
    /// <summary>Команда смены: в журнал и в облако; ответ облака, а без сети — null (команда ждёт в журнале).</summary>
    public Task<string?> SendAsync(string operationId, JsonObject body, CancellationToken ct) => shifts.SendAsync(operationId, body, ct);
}
