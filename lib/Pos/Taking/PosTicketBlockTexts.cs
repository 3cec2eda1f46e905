/*
 * Supplies the ticket-block labels: the note on kitchen-sent lines, the guest bar, tips, and the
 * Save and Pay buttons. ForLocale builds a new English set when the locale starts with "en",
 * ignoring case, and a Russian set otherwise, null included.
 */
namespace Garvora.Pos.Taking;

/// <summary>Тексты блоков чека: замок отправленных строк, гости, чаевые, кнопки внизу (русский; английский для "en").</summary>
public sealed partial record PosTicketBlockTexts
{
    /// <summary>
    /// Each property defaults to an empty string. ForLocale sets all eight of these in both
    /// languages.
    /// </summary>
    public string SentLock { get; init; } = "";
    public string GuestShared { get; init; } = "";
    public string GuestAdd { get; init; } = "";
    public string GuestBarHint { get; init; } = "";
    public string Tip { get; init; } = "";
    public string TipCustom { get; init; } = "";
    public string Save { get; init; } = "";
    public string Pay { get; init; } = "";

    /// <summary>
    /// Examples: "EN" gives English, while "ru-RU" or null gives Russian.
    /// </summary>
    public static PosTicketBlockTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true
            ? new()
            {
                SentLock = "Sent to the kitchen: the quantity can't be changed here",
                GuestShared = "Shared", GuestAdd = "Guest", GuestBarHint = "New items go to the selected guest",
                Tip = "Tip", TipCustom = "Other amount", Save = "Save", Pay = "Pay",
            }
            : new()
            {
                SentLock = "Отправлено на кухню: количество здесь не меняется",
                GuestShared = "Общее", GuestAdd = "Гость", GuestBarHint = "Новые позиции идут выбранному гостю",
                Tip = "Чаевые", TipCustom = "Другая сумма", Save = "Сохранить", Pay = "Оплатить",
            };
}
