/*
 * Holds the captions for the waitlist screen as init-only strings and keeps two ready instances,
 * one Russian and one English. ForLocale picks between them, and callers read the properties
 * directly. Templates that carry a named placeholder in braces, such as SeatPartial with {table}
 * and SeatSoonRsv with {time}, get their value through Fill. Every property defaults to an empty
 * string, so an instance built outside the two presets shows blank text for anything it leaves
 * unset.
 */
namespace Garvora.Pos.Hall.Waitlist;

/// <summary>Подписи листа ожидания. Подстановки — {имя} через <see cref="Fill"/>.</summary>
public sealed record WaitlistTexts
{
    /// <summary>
    /// Title and Command hold the same wording in both presets.
    /// </summary>
    public string Title { get; init; } = "";
    public string Command { get; init; } = "";
    /// <summary>
    /// The F-prefixed properties are the labels of the add-guest form fields: name, party size,
    /// phone, quoted wait in minutes and comment.
    /// </summary>
    public string FName { get; init; } = "";
    public string FParty { get; init; } = "";
    public string FPhone { get; init; } = "";
    public string FQuoted { get; init; } = "";
    public string FComment { get; init; } = "";
    public string OfflineReadOnly { get; init; } = "";
    public string SeatedToast { get; init; } = "";
    public string HistoryToggle { get; init; } = "";
    public string AddBtn { get; init; } = "";
    public string QueuedCount { get; init; } = "";
    public string Empty { get; init; } = "";
    public string EmptyHint { get; init; } = "";
    public string SaveError { get; init; } = "";
    public string NameRequired { get; init; } = "";
    /// <summary>
    /// Contains the {table} placeholder; fill it with Fill(texts.SeatPartial, "table", number).
    /// </summary>
    public string SeatPartial { get; init; } = "";
    public string FormSave { get; init; } = "";
    public string FormCancel { get; init; } = "";
    /// <summary>
    /// PeopleShort, MinShort, QuotedShort and SeatsShort are short unit words placed next to
    /// numbers in list rows.
    /// </summary>
    public string PeopleShort { get; init; } = "";
    public string WaitingFor { get; init; } = "";
    public string MinShort { get; init; } = "";
    public string QuotedShort { get; init; } = "";
    public string AutoClosed { get; init; } = "";
    public string NoShowDue { get; init; } = "";
    /// <summary>
    /// The Act-prefixed properties label the row action buttons.
    /// </summary>
    public string ActInvite { get; init; } = "";
    public string ActSeat { get; init; } = "";
    public string ActNoShow { get; init; } = "";
    public string ActRemove { get; init; } = "";
    public string ActRequeue { get; init; } = "";
    /// <summary>
    /// The St-prefixed properties name each entry status. In both presets StQueued has the same
    /// wording as WaitingFor.
    /// </summary>
    public string StQueued { get; init; } = "";
    public string StInvited { get; init; } = "";
    public string StSeated { get; init; } = "";
    public string StNoShow { get; init; } = "";
    public string StCancelled { get; init; } = "";
    public string StLeft { get; init; } = "";
    public string SeatTitle { get; init; } = "";
    public string NoFreeTables { get; init; } = "";
    public string SeatsShort { get; init; } = "";
    /// <summary>
    /// Contains the {time} placeholder for the booking time.
    /// </summary>
    public string SeatSoonRsv { get; init; } = "";

    /// <summary>
    /// Replaces every occurrence of the braced key. The key is passed without braces. A template
    /// without that key comes back unchanged. Example: Fill("Table {table} is held", "table", "7")
    /// gives "Table 7 is held". Each call fills one key, so a template with two keys needs two
    /// chained calls.
    /// </summary>
    public static string Fill(string template, string key, string value) => template.Replace("{" + key + "}", value);

    /// <summary>
    /// Compares the prefix "en" while ignoring case, so "en", "EN" and "en-GB" get English. Null,
    /// an empty string, "ru" and any other locale fall back to Russian.
    /// </summary>
    public static WaitlistTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    /// <summary>
    /// Shared static instance. The record has only init setters, so callers can't change it, but
    /// they can derive an adjusted copy with a with-expression.
    /// </summary>
    private static readonly WaitlistTexts Ru = new()
    {
        Title = "Лист ожидания", Command = "Лист ожидания", FName = "Имя", FParty = "Гостей", FPhone = "Телефон",
        FQuoted = "Обещанное ожидание, мин", FComment = "Комментарий",
        OfflineReadOnly = "Нет связи: лист только для просмотра", SeatedToast = "Гости посажены",
        HistoryToggle = "История", AddBtn = "Добавить гостя", QueuedCount = "В очереди", Empty = "Очередь пуста",
        EmptyHint = "Добавьте гостей, которые ждут свободный стол.", SaveError = "Лист не сохранён. Повторите.",
        NameRequired = "Укажите имя гостя", SeatPartial = "Стол {table} уже занят бронью — выберите другой.",
        FormSave = "Добавить", FormCancel = "Отмена", PeopleShort = "чел.", WaitingFor = "ждёт", MinShort = "мин",
        QuotedShort = "обещано", AutoClosed = "закрыт автоматически", NoShowDue = "пора отметить неявку",
        ActInvite = "Пригласить", ActSeat = "Посадить", ActNoShow = "Не пришёл", ActRemove = "Убрать",
        ActRequeue = "Вернуть в очередь", StQueued = "ждёт", StInvited = "приглашён", StSeated = "посажен",
        StNoShow = "не пришёл", StCancelled = "убран", StLeft = "ушёл", SeatTitle = "Куда посадить",
        NoFreeTables = "Свободных столов нет", SeatsShort = "мест", SeatSoonRsv = "бронь в {time}",
    };

    /// <summary>
    /// English preset. It sets the same properties as the Russian one, so switching locale leaves
    /// no caption blank.
    /// </summary>
    private static readonly WaitlistTexts En = new()
    {
        Title = "Waitlist", Command = "Waitlist", FName = "Name", FParty = "Guests", FPhone = "Phone", FQuoted = "Quoted wait, min",
        FComment = "Comment", OfflineReadOnly = "Offline: the list is read-only", SeatedToast = "Guests seated",
        HistoryToggle = "History", AddBtn = "Add guest", QueuedCount = "Waiting", Empty = "Nobody is waiting",
        EmptyHint = "Add guests who are waiting for a free table.", SaveError = "The list was not saved. Try again.",
        NameRequired = "Enter the guest's name", SeatPartial = "Table {table} is held by a booking; pick another.",
        FormSave = "Add", FormCancel = "Cancel", PeopleShort = "ppl", WaitingFor = "waiting", MinShort = "min",
        QuotedShort = "quoted", AutoClosed = "closed automatically", NoShowDue = "time to mark a no-show",
        ActInvite = "Invite", ActSeat = "Seat", ActNoShow = "No-show", ActRemove = "Remove",
        ActRequeue = "Back to queue", StQueued = "waiting", StInvited = "invited", StSeated = "seated",
        StNoShow = "no-show", StCancelled = "removed", StLeft = "left", SeatTitle = "Seat at",
        NoFreeTables = "No free tables", SeatsShort = "seats", SeatSoonRsv = "booked at {time}",
    };
}
