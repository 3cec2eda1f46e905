namespace Garvora.Pos.Taking;

public sealed partial record PosDiscardAskTexts
{
    private bool Russian => this == Ru;

    /// <summary>Подпись «−» у количества строки.</summary>
    public string Decrease => Russian ? "Уменьшить количество" : "Decrease quantity";

    /// <summary>Подпись «+» у количества строки.</summary>
    public string Increase => Russian ? "Увеличить количество" : "Increase quantity";

    /// <summary>Подпись кнопки удаления строки с её названием.</summary>
    public string RemoveLineName(string name) => (Russian ? "Убрать из чека: " : "Remove from the ticket: ") + name;
}
