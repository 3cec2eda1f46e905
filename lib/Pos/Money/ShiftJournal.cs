using System.Net;
using System.Text.Json.Nodes;
using Garvora.Sync;

namespace Garvora.Pos.Money;

/// <summary>
/// Записи смены ("rpc:cash-shift") через журнал команд: открытие, движения и закрытие без связи ложатся в журнал с
/// ключом операции и уходят, когда облако доступно; ответ ждётся не дольше заданного. Повтор с тем же ключом облако
/// не выполняет второй раз. Отказ облака — <see cref="HttpRequestException"/> (409 — конфликт, 400 — отказ), запись
/// снимается с журнала.
/// </summary>
public sealed class ShiftJournal
{
    public const string Route = "rpc:cash-shift";
    private readonly Func<SyncEngine?> _engine;
    private readonly Func<string, string?> _takeResponse;
    private readonly long _waitMs;

    public ShiftJournal(Func<SyncEngine?> engine, Func<string, string?> takeResponse, long waitMs)
    {
        _engine = engine;
        _takeResponse = takeResponse;
        _waitMs = waitMs;
    }

    /// <summary>Ключ повтора записи для облака — ключ её операции.</summary>
    public static Func<CommandRecord, string> Ids { get; } = r => r.OperationId;

    /// <summary>Ответ облака (JSON); null — за отведённое время ответа нет (запись осталась в журнале) или журнала нет.</summary>
    public async Task<string?> SendAsync(string operationId, JsonObject body, CancellationToken ct)
    {
        if (_engine() is not { } engine) return null;
        await engine.Journal.AppendAsync(Route, body.ToJsonString(), operationId);
        var until = Environment.TickCount64 + _waitMs;
        while (true)
        {
            engine.Kick();
            await engine.DrainOnceAsync(ct);
            if (_takeResponse(operationId) is { } response) return response;
            var record = (await engine.Journal.SnapshotAsync()).FirstOrDefault(r => r.OperationId == operationId);
            if (record is { State: CommandState.Conflict })
            {
                await engine.Journal.ResolveConflictAsync(operationId);
                throw new HttpRequestException("cash-shift: " + record.Error, null, HttpStatusCode.Conflict);
            }
            if (record is { State: CommandState.Rejected })
            {
                await engine.Journal.AcknowledgeAsync(operationId);
                throw new HttpRequestException("cash-shift: " + record.Error, null, HttpStatusCode.BadRequest);
            }
            if (Environment.TickCount64 >= until) return null;
            await Task.Delay(100, ct);
        }
    }

    /// <summary>Ждут ли отправки записи смены.</summary>
    public async Task<bool> PendingAsync() =>
        _engine() is { } engine && (await engine.Journal.SnapshotAsync()).Any(r => r.Route == Route && r.State == CommandState.Pending);
}
