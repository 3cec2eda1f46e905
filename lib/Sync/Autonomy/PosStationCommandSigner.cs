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
