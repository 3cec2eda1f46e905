namespace Garvora.Sync;

/// <summary>Состояние записи журнала команд.</summary>
public enum CommandState
{
    /// <summary>Ждёт отправки (нет сети или очередь не дошла).</summary>
    Pending,
    /// <summary>Облако отказало; запись ждёт, что человек её признает.</summary>
    Rejected,
    /// <summary>Облако ответило конфликтом с чужой записью.</summary>
    Conflict,
    /// <summary>Отложена после многих неудачных попыток; повтор — только вручную.</summary>
    Quarantined,
}

/// <summary>Одна команда в журнале: куда (маршрут вида "rpc:cash-shift"), что (JSON) и как прошли попытки.</summary>
public sealed record CommandRecord
{
    public string OperationId { get; init; } = "";
    public string Route { get; init; } = "";
    public string Body { get; init; } = "{}";
    public long CreatedAt { get; init; }
    public CommandState State { get; init; }
    public int Attempts { get; init; }
    public string? Error { get; init; }
    /// <summary>Владелец входа, под которым команда записана: уходит только под его входом.</summary>
    public string? Account { get; init; }
    /// <summary>Подпись станции (автономный режим), если журнал её ставит.</summary>
    public string? Signature { get; init; }
}

/// <summary>Чем кончилась отправка одной команды.</summary>
public enum CommandResult
{
    Accepted,
    Rejected,
    Conflict,
    /// <summary>Облако не ответило: команда остаётся в очереди.</summary>
    Offline,
    /// <summary>Нужен новый вход: очередь ждёт.</summary>
    AuthRequired,
}

public sealed record CommandOutcome(CommandResult Result, string? Response = null, string? Error = null);

/// <summary>Отправляет команды одного вида маршрутов (префикс маршрута задаёт <see cref="SyncRuntime"/>).</summary>
public interface ICommandTransport
{
    Task<CommandOutcome> SendAsync(CommandRecord record, CancellationToken ct);
}

/// <summary>Подпись команд станцией кассы в автономном режиме.</summary>
public interface ICommandSigner
{
    string Sign(CommandRecord record);
}

/// <summary>Сводка очереди для экрана: сколько ждёт, нужен ли вход, есть ли сеть.</summary>
public sealed record SyncStatus
{
    public int Waiting { get; init; }
    public int Rejected { get; init; }
    public int Conflicts { get; init; }
    public bool AuthRequired { get; init; }
    public bool Offline { get; init; }
    /// <summary>Когда облако последний раз приняло команду (мс Unix).</summary>
    public long? LastAcceptedAt { get; init; }
}
