using System.Text.Json;

namespace Garvora.Sync;

/// <summary>
/// Журнал команд на диске: каждая запись в облако сначала ложится сюда и уходит, когда облако ответит.
/// Файл — JSON-массив записей, переписывается целиком через временный файл, так что обрыв питания оставляет
/// либо прежний, либо новый журнал. Порядок записей — порядок отправки.
/// </summary>
public sealed class CommandJournal
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly object _gate = new();
    private readonly string _path;
    private List<CommandRecord> _records;
    private SyncStatus _status = new();

    public CommandJournal(string path)
    {
        _path = path;
        _records = Load(path);
        _status = _status with { Waiting = _records.Count(r => r.State == CommandState.Pending && Mine(r)) };
    }

    public string Path => _path;

    /// <summary>Владелец текущего входа: новые записи помечаются им, уходят только его записи (чужие ждут
    /// своего входа). null — вход ещё не известен: в счёт идут все.</summary>
    public string? Account { get; set; }

    private bool Mine(CommandRecord r) => Account is null || r.Account is null || r.Account == Account;

    /// <summary>Подпись станции; если задана, каждая новая запись подписывается.</summary>
    public ICommandSigner? StationSigner { get; set; }

    /// <summary>После каждой смены очереди или связи.</summary>
    public event Action<SyncStatus>? StatusChanged;

    public SyncStatus Status => _status;

    private static List<CommandRecord> Load(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<List<CommandRecord>>(File.ReadAllText(path), Json) ?? []
                : [];
        }
        catch (JsonException)
        {
            // Испорченный журнал не теряется: он откладывается рядом, касса начинает новый.
            File.Move(path, path + ".broken-" + DateTimeOffset.UtcNow.ToUnixTimeSeconds(), true);
            return [];
        }
    }

    private void Save()
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_records, Json));
        File.Move(tmp, _path, true);
    }

    /// <summary>Кладёт команду в очередь; повтор того же OperationId не добавляет вторую.</summary>
    public Task<CommandRecord> AppendAsync(string route, string body, string? operationId = null)
    {
        CommandRecord record;
        lock (_gate)
        {
            var id = operationId ?? Guid.NewGuid().ToString("N");
            if (_records.FirstOrDefault(r => r.OperationId == id) is { } known)
            {
                return Task.FromResult(known);
            }
            record = new CommandRecord
            {
                OperationId = id,
                Route = route,
                Body = body,
                Account = Account,
                CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
            if (StationSigner is { } signer)
            {
                record = record with { Signature = signer.Sign(record) };
            }
            _records.Add(record);
            Save();
        }
        Publish(s => s);
        return Task.FromResult(record);
    }

    public Task<IReadOnlyList<CommandRecord>> SnapshotAsync()
    {
        lock (_gate)
        {
            return Task.FromResult<IReadOnlyList<CommandRecord>>(_records.ToList());
        }
    }

    /// <summary>Перечитывает файл (его мог переписать другой процесс той же кассы).</summary>
    public Task RefreshAsync()
    {
        lock (_gate)
        {
            _records = Load(_path);
        }
        Publish(s => s);
        return Task.CompletedTask;
    }

    /// <summary>Первая запись, ждущая отправки; отложенная держит те, что за ней, пока её не пошлют снова или не удалят.</summary>
    internal Task<CommandRecord?> NextPendingAsync()
    {
        lock (_gate)
        {
            var next = _records.FirstOrDefault(r => r.State is CommandState.Pending or CommandState.Quarantined && Mine(r));
            return Task.FromResult(next?.State == CommandState.Pending ? next : null);
        }
    }

    /// <summary>Записывает исход отправки: принятая уходит из журнала, отказ и конфликт ждут человека,
    /// неудача связи остаётся в очереди (после <paramref name="quarantineAfter"/> попыток — в карантин).</summary>
    internal Task ApplyAsync(CommandRecord record, CommandOutcome outcome, int quarantineAfter)
    {
        lock (_gate)
        {
            var i = _records.FindIndex(r => r.OperationId == record.OperationId);
            if (i < 0)
            {
                return Task.CompletedTask;
            }
            var attempts = _records[i].Attempts + 1;
            switch (outcome.Result)
            {
                case CommandResult.Accepted:
                    _records.RemoveAt(i);
                    break;
                case CommandResult.Rejected:
                    _records[i] = _records[i] with { State = CommandState.Rejected, Attempts = attempts, Error = outcome.Error };
                    break;
                case CommandResult.Conflict:
                    _records[i] = _records[i] with { State = CommandState.Conflict, Attempts = attempts, Error = outcome.Error };
                    break;
                default:
                    _records[i] = _records[i] with
                    {
                        Attempts = attempts,
                        Error = outcome.Error,
                        State = attempts >= quarantineAfter ? CommandState.Quarantined : CommandState.Pending,
                    };
                    break;
            }
            Save();
        }
        Publish(s => s with
        {
            Offline = outcome.Result == CommandResult.Offline,
            AuthRequired = outcome.Result == CommandResult.AuthRequired,
            LastAcceptedAt = outcome.Result == CommandResult.Accepted ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() : s.LastAcceptedAt,
        });
        return Task.CompletedTask;
    }

    private Task<bool> ChangeAsync(string operationId, Func<CommandRecord, bool> allowed, Func<CommandRecord, CommandRecord?> change)
    {
        lock (_gate)
        {
            var i = _records.FindIndex(r => r.OperationId == operationId);
            if (i < 0 || !allowed(_records[i]))
            {
                return Task.FromResult(false);
            }
            if (change(_records[i]) is { } next)
            {
                _records[i] = next;
            }
            else
            {
                _records.RemoveAt(i);
            }
            Save();
        }
        Publish(s => s);
        return Task.FromResult(true);
    }

    /// <summary>Отказ облака признан человеком: запись уходит из журнала.</summary>
    public Task<bool> AcknowledgeAsync(string operationId)
        => ChangeAsync(operationId, r => r.State == CommandState.Rejected, _ => null);

    /// <summary>Конфликт решён в пользу облака: своя запись снимается.</summary>
    public Task<bool> ResolveConflictAsync(string operationId)
        => ChangeAsync(operationId, r => r.State == CommandState.Conflict, _ => null);

    /// <summary>Отложенная или отвергнутая запись снова в очереди, счёт попыток с нуля.</summary>
    public Task<bool> RetryNowAsync(string operationId)
        => ChangeAsync(operationId, r => r.State != CommandState.Conflict,
            r => r with { State = CommandState.Pending, Attempts = 0, Error = null });

    /// <summary>Ещё не отправленная запись выброшена: её операцию отменили на кассе.</summary>
    public Task<bool> DiscardPendingAsync(string operationId)
        => ChangeAsync(operationId, r => r.State is CommandState.Pending or CommandState.Quarantined, _ => null);

    /// <summary>Отложенная запись выброшена.</summary>
    public Task<bool> DiscardQuarantinedAsync(string operationId)
        => ChangeAsync(operationId, r => r.State == CommandState.Quarantined, _ => null);

    internal void SetLink(bool offline, bool authRequired) =>
        Publish(s => s with { Offline = offline, AuthRequired = authRequired });

    private void Publish(Func<SyncStatus, SyncStatus> change)
    {
        SyncStatus status;
        lock (_gate)
        {
            status = _status = change(_status) with
            {
                Waiting = _records.Count(r => r.State == CommandState.Pending && Mine(r)),
                Rejected = _records.Count(r => r.State == CommandState.Rejected),
                Conflicts = _records.Count(r => r.State == CommandState.Conflict),
            };
        }
        StatusChanged?.Invoke(status);
    }
}
