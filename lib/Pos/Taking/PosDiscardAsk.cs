using Garvora.Pos.Controller;

namespace Garvora.Pos.Taking;

/// <summary>Вопросы перед тем, как бросить набранное: новый заказ и выход из учётной записи.</summary>
public static class PosDiscardAsk
{
    /// <summary>Строки чека, ещё не отправленные на кухню (пропадут при выходе).</summary>
    public static int UnsentLines(TakingUi taking) => taking.Active ? taking.Lines.Count : 0;

    /// <summary>Новый заказ спрашивает, только если в открытом чеке есть неотправленные строки.</summary>
    public static bool NewOrderAsks(TakingUi taking) => UnsentLines(taking) > 0;

    /// <summary>Тело вопроса о выходе: что пропадёт и что останется; пустое — сказать нечего.</summary>
    public static string SignOutMessage(PosDiscardAskTexts t, int unsent, bool shiftOpen, int waiting)
    {
        var lines = new List<string>();
        if (unsent > 0) lines.Add(t.Unsent.Replace("{n}", unsent.ToString()));
        if (shiftOpen) lines.Add(t.ShiftOpen);
        if (waiting > 0) lines.Add(t.Waiting.Replace("{n}", waiting.ToString()));
        return string.Join("\n", lines);
    }

    /// <summary>С неотправленными строками отказ ведёт обратно к чеку.</summary>
    public static string CancelLabel(PosDiscardAskTexts t, int unsent) => unsent > 0 ? t.BackToTicket : t.Stay;
}

/// <summary>Тексты вопросов о брошенном наборе по языку интерфейса; английский, когда язык не русский.</summary>
public sealed partial record PosDiscardAskTexts(
    string SignOutTitle, string NewOrderTitle, string Stay, string BackToTicket, string Unsent, string ShiftOpen, string Waiting)
{
    public static PosDiscardAskTexts For(string? locale) =>
        (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    private static readonly PosDiscardAskTexts En = new(
        "Sign out?", "Start a new order?", "Stay", "Back to the ticket",
        "Lines not sent to the kitchen: {n}. They will be lost.", "The shift stays open.",
        "Operations not yet sent to the cloud: {n}.");

    private static readonly PosDiscardAskTexts Ru = new(
        "Выйти из учётной записи?", "Начать новый заказ?", "Остаться", "Вернуться к чеку",
        "Строк, не отправленных на кухню: {n}. Они пропадут.", "Смена останется открытой.",
        "Операций, ещё не отправленных в облако: {n}.");
}
