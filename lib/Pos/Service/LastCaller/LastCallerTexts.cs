/*
 * Holds the Last caller screen's strings as an immutable record with two fixed sets, Russian and
 * English. ForLocale picks one set, and Fill swaps a single {key} placeholder in a chosen string
 * for a value. Fill replaces every occurrence of the key with ordinal matching. A template without
 * that key comes back unchanged.
 */
namespace Garvora.Pos.Service.LastCaller;

/// <summary>Тексты «Последнего звонка» (русский; английский для "en"). Подстановки: {name}, {time}.</summary>
public sealed record LastCallerTexts
{
    /// <summary>
    /// The empty defaults only show in instances built elsewhere. Ru and En set all nineteen
    /// properties.
    /// </summary>
    public string Cmd { get; init; } = "";
    public string Title { get; init; } = "";
    public string Close { get; init; } = "";
    public string Offline { get; init; } = "";
    public string NoJournal { get; init; } = "";
    public string Loading { get; init; } = "";
    public string Idle { get; init; } = "";
    /// <summary>Чек по звонку не начать: касса не выбирает тип заказа.</summary>
    public string Deadline { get; init; } = "";
    public string Retry { get; init; } = "";
    /// <summary>«Звонок в {time}».</summary>
    public string CallAt { get; init; } = "";
    public string Hidden { get; init; } = "";
    public string Cancelled { get; init; } = "";
    public string ModePickup { get; init; } = "";
    public string ModeDelivery { get; init; } = "";
    /// <summary>
    /// ReplaceTitle, ReplaceConfirm and ReplaceOk are the title, question and confirm button of one
    /// prompt. Going by their text, it asks before a caller ticket replaces a ticket that already
    /// has items.
    /// </summary>
    public string ReplaceTitle { get; init; } = "";
    public string ReplaceConfirm { get; init; } = "";
    public string ReplaceOk { get; init; } = "";
    /// <summary>«Чек для {name}».</summary>
    public string StartedToast { get; init; } = "";
    public string NoAddressToast { get; init; } = "";

    /// <summary>
    /// Any locale starting with "en" in any case, such as "en-GB" or "EN", gets En. null, "", "ru"
    /// or "de" fall back to Ru. Every call returns one of the two shared static instances, never a
    /// copy.
    /// </summary>
    public static LastCallerTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    /// <summary>Ставит значение на место {key}.</summary>
    public static string Fill(string template, string key, string value) =>
        template.Replace("{" + key + "}", value, StringComparison.Ordinal);

    /// <summary>
    /// Ru is the default set for every locale that is not English. The record's init-only
    /// properties keep this shared instance from being changed. Callers can still derive a changed
    /// copy with a with expression.
    /// </summary>
    private static readonly LastCallerTexts Ru = new()
    {
        Cmd = "Последний звонок",
        Title = "Последний звонок",
        Close = "Закрыть",
        Offline = "Нет связи — журнал звонков недоступен",
        NoJournal = "У точки нет журнала звонков",
        Loading = "Загрузка…",
        Idle = "Звонков пока нет",
        Deadline = "Чек по звонку начинается, когда касса выбирает тип заказа",
        Retry = "Обновить",
        CallAt = "Звонок в {time}",
        Hidden = "Номер скрыт",
        Cancelled = "Звонок сброшен",
        ModePickup = "Навынос",
        ModeDelivery = "Доставка",
        ReplaceTitle = "Заменить чек?",
        ReplaceConfirm = "В чеке есть позиции. Начать новый чек для звонившего?",
        ReplaceOk = "Начать новый",
        StartedToast = "Чек для {name}",
        NoAddressToast = "Чек на доставку начат: адреса гостя нет, введите его",
    };

    /// <summary>
    /// En must set the same properties as Ru. Any property it skips would stay an empty string for
    /// English users.
    /// </summary>
    private static readonly LastCallerTexts En = new()
    {
        Cmd = "Last caller",
        Title = "Last caller",
        Close = "Close",
        Offline = "Offline — the call journal is unavailable",
        NoJournal = "This location has no call journal",
        Loading = "Loading…",
        Idle = "No calls yet",
        Deadline = "A caller ticket starts when the till picks the order type",
        Retry = "Refresh",
        CallAt = "Call at {time}",
        Hidden = "Number hidden",
        Cancelled = "Call dropped",
        ModePickup = "Pickup",
        ModeDelivery = "Delivery",
        ReplaceTitle = "Replace the ticket?",
        ReplaceConfirm = "The ticket has items. Start a new ticket for the caller?",
        ReplaceOk = "Start new",
        StartedToast = "Ticket for {name}",
        NoAddressToast = "Delivery ticket started: no saved address, enter it",
    };
}
