namespace Garvora.Pos.Catalog;

/// <summary>Что делает нажатие на кнопку выбора с заготовкой (количество, липкий вариант).</summary>
public enum PosChoicePresetAction
{
    /// <summary>Дальше, как обычное нажатие (открыть выбор).</summary>
    Dispatch,
    /// <summary>Взвести заготовку.</summary>
    Arm,
    /// <summary>Снять взведённое.</summary>
    Disarm,
}

/// <summary>Взведённое значение и последнее взводившееся (null — нет).</summary>
public sealed record PosChoicePresetState(string? Armed, string? Last);

public static partial class PosChoiceStyles
{
    /// <summary>Взведённое снимается; иначе взводится последнее; без последнего — обычное нажатие.</summary>
    public static (PosChoicePresetState State, PosChoicePresetAction Action) PresetPrimary(PosChoicePresetState s) =>
        s.Armed is not null ? (s with { Armed = null }, PosChoicePresetAction.Disarm)
        : s.Last is not null ? (s with { Armed = s.Last }, PosChoicePresetAction.Arm)
        : (s, PosChoicePresetAction.Dispatch);
}
