namespace Garvora.Pos.Money;

public sealed partial record ReceiptSendTexts
{
    /// <summary>Подпись команды экрана продажи — то же, что заголовок листа отправки.</summary>
    public string Command => Title ?? "";
}
