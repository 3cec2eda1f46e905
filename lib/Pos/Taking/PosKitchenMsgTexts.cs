/*
 * Supplies the strings for the kitchen-message dialog, choosing English when the locale starts
 * with "en" and Russian otherwise, null included. Unlike the cached text sets elsewhere, ForLocale
 * builds a fresh instance on every call. The {n}, {who} and {t} tokens stay in the strings for
 * callers to replace. The second partial part adds a counter shared by both languages.
 */
namespace Garvora.Pos.Taking;

/// <summary>Тексты сообщений кухне (русский; английский для "en"). Подстановки: {n}, {who}, {t}.</summary>
public sealed partial record PosKitchenMsgTexts
{
    public string Command { get; init; } = "";
    public string CommandNoOrder { get; init; } = "";
    public string Title { get; init; } = "";
    /// <summary>«Заказ {n}».</summary>
    public string OrderN { get; init; } = "";
    public string TextPlaceholder { get; init; } = "";
    public string Templates { get; init; } = "";
    /// <summary>
    /// Each language has four ready-made messages. PosKitchenMsgs.Effective falls back to this list
    /// only when the location has no templates of its own, and an instance built without it gets an
    /// empty list.
    /// </summary>
    public IReadOnlyList<string> DefaultTemplates { get; init; } = [];
    public string Shared { get; init; } = "";
    public string History { get; init; } = "";
    public string HistoryEmpty { get; init; } = "";
    /// <summary>
    /// Unread, Read and ReadBy describe a sent message's read state. Read and ReadBy need {t}, and
    /// ReadBy also needs {who}.
    /// </summary>
    public string Unread { get; init; } = "";
    /// <summary>«прочитано в {t}».</summary>
    public string Read { get; init; } = "";
    /// <summary>«{who} прочитал(а) в {t}».</summary>
    public string ReadBy { get; init; } = "";
    public string Send { get; init; } = "";
    public string Sent { get; init; } = "";
    public string SendError { get; init; } = "";
    public string Close { get; init; } = "";

    /// <summary>
    /// Both branches leave TextCounter unset, so each instance keeps its "{n} / {max}" initializer
    /// from the other partial part.
    /// </summary>
    public static PosKitchenMsgTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true
            ? new()
            {
                Command = "Message the kitchen", CommandNoOrder = "Save the order first", Title = "Message to the kitchen",
                OrderN = "order {n}", TextPlaceholder = "Message", Templates = "Quick messages",
                DefaultTemplates = ["Speed it up, please", "Guest has an allergy", "Serve together", "Hold until asked"],
                Shared = "location's", History = "Sent", HistoryEmpty = "No messages yet", Unread = "not read yet",
                Read = "read at {t}", ReadBy = "{who} read at {t}", Send = "Send", Sent = "Sent to the kitchen",
                SendError = "Not sent. Try again.", Close = "Close",
            }
            : new()
            {
                Command = "Сообщение кухне", CommandNoOrder = "Сначала сохраните заказ", Title = "Сообщение кухне",
                OrderN = "заказ {n}", TextPlaceholder = "Сообщение", Templates = "Быстрые сообщения",
                DefaultTemplates = ["Ускорьте, пожалуйста", "У гостя аллергия", "Подать вместе", "Придержать до команды"],
                Shared = "точки", History = "Отправлено", HistoryEmpty = "Сообщений пока нет", Unread = "ещё не прочитано",
                Read = "прочитано в {t}", ReadBy = "{who} прочитал(а) в {t}", Send = "Отправить", Sent = "Отправлено на кухню",
                SendError = "Не отправлено. Повторите.", Close = "Закрыть",
            };
}

public sealed partial record PosKitchenMsgTexts
{
    /// <summary>Счётчик длины сообщения: «{n} / {max}» (одинаков на всех языках).</summary>
    public string TextCounter { get; init; } = "{n} / {max}";
}
