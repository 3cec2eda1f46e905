/*
 * Holds the labels of the ticket on the order-taking screen as an immutable record, with one
 * shared Russian instance and one shared English instance. ForLocale picks between them by locale
 * prefix. LangName separately turns a culture code into that language's own name for display,
 * falling back to the code itself.
 */
using System.Globalization;

namespace Garvora.Pos.Taking;

/// <summary>Тексты чека на экране приёма заказа (русский; английский для "en").</summary>
public sealed record PosTicketWebTexts
{
    public string Subtotal { get; init; } = "";
    public string Total { get; init; } = "";
    public string EmptyTicket { get; init; } = "";
    public string EmptyTicketHint { get; init; } = "";
    public string NewOrderAction { get; init; } = "";
    public string NewOrderBadge { get; init; } = "";
    public string OpenOrders { get; init; } = "";
    public string OnlineOrders { get; init; } = "";
    public string PickTable { get; init; } = "";
    public string Precheck { get; init; } = "";
    public string DetailsShow { get; init; } = "";
    public string DetailsHide { get; init; } = "";
    public string CompositionShow { get; init; } = "";
    public string CompositionHide { get; init; } = "";
    public string GuestModalTitle { get; init; } = "";
    public string GuestModalConfirm { get; init; } = "";
    public string GuestLangTitle { get; init; } = "";
    public string GuestLangLocationOnly { get; init; } = "";
    /// <summary>
    /// Shown after the guest icon in the guest chip when no positive guest count is set.
    /// </summary>
    public string GuestsNone { get; init; } = "";
    /// <summary>«Заказ №{n}».</summary>
    public string OrderNumber { get; init; } = "";
    /// <summary>
    /// Notes and Coupon appear alone in the extras label when their value is blank, otherwise
    /// followed by ": " and the value, for example "Coupon: SUMMER".
    /// </summary>
    public string Notes { get; init; } = "";
    public string Coupon { get; init; } = "";
    /// <summary>
    /// Workflow status "new" maps to this text, so the Russian and English values read as "at the
    /// kitchen" rather than "new".
    /// </summary>
    public string StatusNew { get; init; } = "";
    public string StatusCooking { get; init; } = "";
    public string StatusReady { get; init; } = "";
    public string StatusServed { get; init; } = "";
    /// <summary>
    /// Covers both the "cancelled" and "rejected" workflow statuses.
    /// </summary>
    public string StatusCancelled { get; init; } = "";
    /// <summary>
    /// These five labels head the rows of the header's details block, and a row is added only when
    /// its value exists.
    /// </summary>
    public string DetailStatus { get; init; } = "";
    public string DetailTable { get; init; } = "";
    public string DetailGuests { get; init; } = "";
    public string DetailOpened { get; init; } = "";
    public string DetailWaiter { get; init; } = "";

    /// <summary>Название языка на нём самом с большой буквы («English», «Deutsch»); неизвестный код — как есть.</summary>
    public static string LangName(string code)
    {
        try
        {
            // GetCultureInfo throws CultureNotFoundException for a code it does not know, and the
            // catch below turns that into the plain code.
            var c = CultureInfo.GetCultureInfo(code);
            // NativeName is the language's name written in that language; for example "ru" gives
            // "русский", which the next step turns into "Русский".
            var name = c.NativeName;
            // The code comes back unchanged when the native name is empty or only repeats the code
            // ignoring case. Only the first character is upper-cased, using that culture's own
            // casing rules.
            return name.Length > 0 && !string.Equals(name, code, StringComparison.OrdinalIgnoreCase)
                ? char.ToUpper(name[0], c) + name[1..]
                : code;
        }
        catch (CultureNotFoundException)
        {
            // An unknown code is shown exactly as passed.
            return code;
        }
    }

    /// <summary>
    /// Null or any locale not starting with "en" falls back to Russian; "en-US" and "EN" both give
    /// English.
    /// </summary>
    public static PosTicketWebTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    /// <summary>
    /// Any property left out of this initializer keeps its empty-string default and shows as blank
    /// text.
    /// </summary>
    private static readonly PosTicketWebTexts Ru = new()
    {
        Subtotal = "Сумма", Total = "Итого", EmptyTicket = "Чек пуст", EmptyTicketHint = "Выберите блюдо в меню",
        NewOrderAction = "Новый заказ", NewOrderBadge = "новый", OpenOrders = "Открытые счета", OnlineOrders = "Онлайн-заказы",
        PickTable = "Выбрать стол", Precheck = "Пречек", DetailsShow = "Подробнее", DetailsHide = "Скрыть подробности",
        CompositionShow = "Показать состав", CompositionHide = "Скрыть состав", GuestModalTitle = "Гостей за столом",
        GuestModalConfirm = "Готово", GuestLangTitle = "Язык гостя", GuestLangLocationOnly = "Язык точки",
        GuestsNone = "гости", OrderNumber = "Заказ №{n}", Notes = "Заметка", Coupon = "Купон", StatusNew = "на кухне",
        StatusCooking = "готовится", StatusReady = "готово", StatusServed = "подано", StatusCancelled = "отменено",
        DetailStatus = "Статус", DetailTable = "Стол", DetailGuests = "Гостей", DetailOpened = "Открыт", DetailWaiter = "Официант",
    };

    /// <summary>
    /// Must set the same properties as the Russian instance, or the English screen shows blanks in
    /// their place.
    /// </summary>
    private static readonly PosTicketWebTexts En = new()
    {
        Subtotal = "Subtotal", Total = "Total", EmptyTicket = "The ticket is empty", EmptyTicketHint = "Pick a dish from the menu",
        NewOrderAction = "New order", NewOrderBadge = "new", OpenOrders = "Open bills", OnlineOrders = "Online orders",
        PickTable = "Pick a table", Precheck = "Pre-check", DetailsShow = "Details", DetailsHide = "Hide details",
        CompositionShow = "Show contents", CompositionHide = "Hide contents", GuestModalTitle = "Guests at the table",
        GuestModalConfirm = "Done", GuestLangTitle = "Guest language", GuestLangLocationOnly = "Location language",
        GuestsNone = "guests", OrderNumber = "Order #{n}", Notes = "Note", Coupon = "Coupon", StatusNew = "at the kitchen",
        StatusCooking = "cooking", StatusReady = "ready", StatusServed = "served", StatusCancelled = "cancelled",
        DetailStatus = "Status", DetailTable = "Table", DetailGuests = "Guests", DetailOpened = "Opened", DetailWaiter = "Waiter",
    };
}
