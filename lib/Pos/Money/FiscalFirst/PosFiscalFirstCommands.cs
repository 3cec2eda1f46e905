namespace Garvora.Pos.Money.FiscalFirst;

/// <summary>Команда «Подтвердить получение» (payConfirmReceived): подпись и почему она сейчас недоступна.</summary>
public static class PosFiscalFirstCommands
{
    public const string ConfirmReceived = "payConfirmReceived";

    public static string? Label(string id, PosFiscalFirstTexts t) => id == ConfirmReceived ? "🧾 " + t.Command : null;

    public static string? Hint(string id, PosFiscalFirstTexts t) => id == ConfirmReceived ? t.CommandHint : null;
}
