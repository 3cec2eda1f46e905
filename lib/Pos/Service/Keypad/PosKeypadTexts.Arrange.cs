namespace Garvora.Pos.Service.Keypad;

public sealed partial record PosKeypadTexts
{
    /// <summary>Подсказка расстановки, пока плитка не выбрана.</summary>
    public string ArrangeHint { get; init; } = "";
    /// <summary>Подсказка с выбранной плиткой ({name}).</summary>
    public string ArrangePicked { get; init; } = "";
    /// <summary>Порядок сохранён только на кассе (файл точки не прочитан или запись запрещена).</summary>
    public string ArrangeLocalOnly { get; init; } = "";
}
