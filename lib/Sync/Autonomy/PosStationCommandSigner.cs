namespace Garvora.Sync.Autonomy;

/// <summary>Подписывает записи журнала команд ключом устройства, пока на станции кто-то вошёл по PIN.</summary>
public sealed class PosStationCommandSigner(Func<PosStation?> station) : ICommandSigner
{
    public string Sign(CommandRecord record)
    {
        if (station() is not { Session: { } who } s) return null!;
        return s.Sign($"{record.OperationId}|{record.Route}|{record.CreatedAt}|{who.Person.Key}|{record.Body}");
    }
}

/// <summary>Тон строки готовности.</summary>
public enum AutonomyTone
{
    Info,
    Ok,
    Warn,
    Bad,
}

/// <summary>Строка готовности станции на экране настройки.</summary>
public sealed record AutonomyLine(string Text, AutonomyTone Tone);

/// <summary>Состояние экрана станции: занятость, сообщения, выбранный человек и набранный PIN.</summary>
public sealed record PosAutonomyUi
{
    public bool Busy { get; init; }
    public string? Message { get; init; }
    public string? Error { get; init; }
    public PosOperator? Picked { get; init; }
    public string Pin { get; init; } = "";
    public string? PinError { get; init; }
}
