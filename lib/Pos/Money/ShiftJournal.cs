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
    public Task<string?> SendAsync(string operationId, JsonObject body, CancellationToken ct) =>
        SendAsync(_engine, Route, _takeResponse, _waitMs, operationId, body, (conflict, error) =>
            new HttpRequestException("cash-shift: " + error, null, conflict ? HttpStatusCode.Conflict : HttpStatusCode.BadRequest), ct);

    /// <summary>Запись в журнал команд и ожидание ответа облака (смена и реестр чеков); отказ облака снимает запись с
    /// журнала и бросает <paramref name="refused"/>(конфликт ли, текст облака).</summary>
    internal static async Task<string?> SendAsync(Func<SyncEngine?> engines, string route, Func<string, string?> takeResponse,
        long waitMs, string operationId, JsonObject body, Func<bool, string?, Exception> refused, CancellationToken ct)
    {
        if (engines() is not { } engine) return null;
        await engine.Journal.AppendAsync(route, body.ToJsonString(), operationId);
        var until = Environment.TickCount64 + waitMs;
        // Одна попытка отправки; дальше повторяет досылка по своему таймеру, а здесь только ждётся ответ
        // (каждый проход досылки — попытка в счёт отложения записи).
        await engine.DrainOnceAsync(ct);
        while (true)
        {
            if (takeResponse(operationId) is { } response) return response;
            var record = (await engine.Journal.SnapshotAsync()).FirstOrDefault(r => r.OperationId == operationId);
            if (record is { State: CommandState.Conflict })
            {
                await engine.Journal.ResolveConflictAsync(operationId);
                throw refused(true, record.Error);
            }
            if (record is { State: CommandState.Rejected })
            {
                await engine.Journal.AcknowledgeAsync(operationId);
                throw refused(false, record.Error);
            }
            if (Environment.TickCount64 >= until) return null;
            await Task.Delay(100, ct);
        }
    }

    /// <summary>Ждут ли отправки записи смены.</summary>
    public async Task<bool> PendingAsync() =>
        _engine() is { } engine && (await engine.Journal.SnapshotAsync()).Any(r => r.Route == Route && r.State == CommandState.Pending);
}
