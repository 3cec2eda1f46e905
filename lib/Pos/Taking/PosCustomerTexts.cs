/*
 * Supplies the strings for the ticket-customer window in two fixed instances, Russian and English,
 * chosen by locale, and fills their placeholders. Templates carry {term} and {Term} for the
 * outlet's word for a guest, plus named slots such as {name}, {n}, {sum}, {date} and {last4}. Fill
 * replaces the word first and then each supplied value. FindTabs and CardTabs build tab captions
 * from these same properties in a fixed order, with Find or Card at index 0.
 */
namespace Garvora.Pos.Taking;

/// <summary>
/// Тексты клиента чека на языке кассы (русский; английский для "en"). {term} и {Term} — слово точки для гостя
/// (гость, клиент, пациент…), по умолчанию <see cref="DefaultTerm"/>.
/// </summary>
public sealed partial record PosCustomerTexts
{
    public string Command { get; init; } = "";
    public string Title { get; init; } = "";
    public string FindTab { get; init; } = "";
    public string CardTab { get; init; } = "";
    public string Placeholder { get; init; } = "";
    public string Attach { get; init; } = "";
    public string Attached { get; init; } = "";
    public string Detach { get; init; } = "";
    public string Detached { get; init; } = "";
    public string Close { get; init; } = "";
    public string DirectoryOff { get; init; } = "";
    public string Loading { get; init; } = "";
    public string TypeMore { get; init; } = "";
    public string NotFound { get; init; } = "";
    public string NoName { get; init; } = "";
    /// <summary>
    /// Slots other than the term, such as {last4} here and {n}, {sum}, {date} or {name} elsewhere,
    /// are filled only when the caller passes that key to Fill; otherwise the braces stay in the
    /// output.
    /// </summary>
    public string CardMatch { get; init; } = "";
    public string VisitsShort { get; init; } = "";
    public string DebtBadge { get; init; } = "";
    public string Locked { get; init; } = "";
    public string NoneOnTicket { get; init; } = "";
    public string NewCustomer { get; init; } = "";
    public string Visits { get; init; } = "";
    public string Spent { get; init; } = "";
    public string LastVisit { get; init; } = "";
    public string Debt { get; init; } = "";
    public string DebtNone { get; init; } = "";
    public string DebtUnknown { get; init; } = "";
    public string Memberships { get; init; } = "";
    public string VisitsLeft { get; init; } = "";
    public string BalanceLeft { get; init; } = "";
    public string LastCommand { get; init; } = "";
    public string LastNone { get; init; } = "";
    public string LastConfirmTitle { get; init; } = "";
    public string LastConfirm { get; init; } = "";
    public string PhoneInvalid { get; init; } = "";
    /// <summary>
    /// Fill uses this word whenever the term passed in is null, empty or whitespace.
    /// </summary>
    public string DefaultTerm { get; init; } = "";
    public string NewName { get; init; } = "";
    public string NewTitle { get; init; } = "";
    /// <summary>{n} — сколько операций.</summary>
    public string Operations { get; init; } = "";
    public string Operator { get; init; } = "";
    public string TabMovement { get; init; } = "";
    public string SoldTitle { get; init; } = "";
    /// <summary>Вкладки окна без клиента: найти, движения на кассе.</summary>
    public IReadOnlyList<string> FindTabs => [FindTab, TabMovement];
    /// <summary>Вкладки окна с клиентом: карточка, движения, покупки.</summary>
    public IReadOnlyList<string> CardTabs => [CardTab, TabMovement, SoldTitle];

    /// <summary>Подставляет слово для гостя и значения: {term}, {Term} (с заглавной), {ключ}.</summary>
    public string Fill(string template, string? term, IReadOnlyDictionary<string, string>? values = null)
    {
        // A blank term falls back to DefaultTerm; otherwise surrounding spaces are trimmed, so "
        // клиент " and "клиент" produce the same text.
        var word = string.IsNullOrWhiteSpace(term) ? DefaultTerm : term.Trim();
        // {Term} gets the word with only its first letter raised and the rest kept as given, while
        // {term} gets it fully lowercased. The length check keeps an empty word from indexing
        // word[0]. Example: term "Patient" turns "{Term}: {name}" into "Patient: {name}" and
        // "Новый {term}" into "Новый patient".
        var s = template.Replace("{Term}", word.Length > 0 ? char.ToUpper(word[0]) + word[1..] : word)
            .Replace("{term}", word.ToLower());
        // Values go in after the term words, each as a literal "{key}" replacement, so a value
        // that itself contains "{term}" stays as typed. Keys with no slot in the template change
        // nothing. Example: Ru Attached with a null term and name "Анна" yields "Гость: Анна".
        foreach (var (k, v) in values ?? new Dictionary<string, string>()) s = s.Replace("{" + k + "}", v);
        return s;
    }

    /// <summary>
    /// Any locale beginning with "en", in any case such as "EN-gb", gets English; null and every
    /// other locale get Russian.
    /// </summary>
    public static PosCustomerTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    /// <summary>
    /// Russian set, whose DefaultTerm "гость" is the fallback word. The Russian words around {term}
    /// are fixed, so they do not change form to agree with the word an outlet supplies.
    /// </summary>
    private static readonly PosCustomerTexts Ru = new()
    {
        Command = "{Term}",
        Title = "{Term} чека",
        FindTab = "Найти",
        CardTab = "Карточка",
        Placeholder = "Телефон, имя или карта",
        Attach = "Привязать",
        Attached = "{Term}: {name}",
        Detach = "Отвязать",
        Detached = "{Term} отвязан",
        Close = "Закрыть",
        DirectoryOff = "Справочник гостей недоступен — можно привязать по телефону",
        Loading = "Загрузка…",
        TypeMore = "Введите телефон или имя",
        NotFound = "Никого не нашли",
        NoName = "Без имени",
        CardMatch = "карта •••• {last4}",
        VisitsShort = "{n} виз.",
        DebtBadge = "долг {sum}",
        Locked = "Чек отправляется — подождите",
        NoneOnTicket = "{Term} не привязан",
        NewCustomer = "Новый {term}",
        Visits = "Визитов: {n}",
        Spent = "Потрачено: {sum}",
        LastVisit = "Последний визит: {date}",
        Debt = "Долг: {sum}",
        DebtNone = "Долга нет",
        DebtUnknown = "Долг неизвестен",
        Memberships = "Абонементы",
        VisitsLeft = "осталось визитов: {n}",
        BalanceLeft = "остаток {sum}",
        LastCommand = "Последний {term}",
        LastNone = "Последнего {term} нет",
        LastConfirmTitle = "Последний {term}",
        LastConfirm = "Привязать {name}?",
        PhoneInvalid = "Проверьте номер телефона",
        DefaultTerm = "гость",
        NewName = "Имя",
        NewTitle = "Новый {term}",
        Operations = "Операций: {n}",
        Operator = "Привязан к чеку",
        TabMovement = "Движения",
        SoldTitle = "Покупки",
    };

    /// <summary>
    /// English set with the same properties; its templates place {term} after words such as
    /// "Ticket", "New" and "Last", and "guest" is the fallback word.
    /// </summary>
    private static readonly PosCustomerTexts En = new()
    {
        Command = "{Term}",
        Title = "Ticket {term}",
        FindTab = "Find",
        CardTab = "Card",
        Placeholder = "Phone, name or card",
        Attach = "Attach",
        Attached = "{Term}: {name}",
        Detach = "Detach",
        Detached = "{Term} detached",
        Close = "Close",
        DirectoryOff = "Guest directory unavailable — attach by phone",
        Loading = "Loading…",
        TypeMore = "Type a phone or a name",
        NotFound = "Nobody found",
        NoName = "No name",
        CardMatch = "card •••• {last4}",
        VisitsShort = "{n} visits",
        DebtBadge = "owes {sum}",
        Locked = "The ticket is being sent — wait",
        NoneOnTicket = "No {term} on the ticket",
        NewCustomer = "New {term}",
        Visits = "Visits: {n}",
        Spent = "Spent: {sum}",
        LastVisit = "Last visit: {date}",
        Debt = "Owes: {sum}",
        DebtNone = "No debt",
        DebtUnknown = "Debt unknown",
        Memberships = "Memberships",
        VisitsLeft = "{n} visits left",
        BalanceLeft = "{sum} left",
        LastCommand = "Last {term}",
        LastNone = "No last {term}",
        LastConfirmTitle = "Last {term}",
        LastConfirm = "Attach {name}?",
        PhoneInvalid = "Check the phone number",
        DefaultTerm = "guest",
        NewName = "Name",
        NewTitle = "New {term}",
        Operations = "Operations: {n}",
        Operator = "On this ticket",
        TabMovement = "Movements",
        SoldTitle = "Purchases",
    };
}
