/*
 * Holds the strings for the network stock, reservation list and pre-payment reserve check in a
 * Russian and an English set, plus a small record of stock unit words per language. Both ForLocale
 * methods use the same "ru" prefix rule, so one locale string picks matching text and unit sets.
 * Templates with {qty}, {place}, {name}, {date} or {item} are completed by PosStockReserve.Fill,
 * which applies each name and value pair in turn. Quantities usually reach those templates through
 * FormatQty, which appends a unit word from PosStockUnitTexts.Of. Dates come through FormatDay.
 */
namespace Garvora.Pos.Service.StockReserve;

/// <summary>Тексты наличия и резерва по языку интерфейса; английский, когда язык не русский.</summary>
public sealed record PosStockReserveTexts
{
    /// <summary>
    /// Every property is required, so both the Ru and En initializers must set it, or the build
    /// fails.
    /// </summary>
    public required string TitleStock { get; init; }
    public required string TitleReserve { get; init; }
    public required string TitleList { get; init; }
    public required string TabStock { get; init; }
    public required string TabReserve { get; init; }
    public required string TabList { get; init; }
    public required string CmdNetwork { get; init; }
    public required string CmdReserve { get; init; }
    public required string HintNoLine { get; init; }
    public required string Loading { get; init; }
    public required string Unavailable { get; init; }
    public required string LoadError { get; init; }
    public required string Retry { get; init; }
    public required string Refresh { get; init; }
    public required string Close { get; init; }
    public required string Untracked { get; init; }
    public required string Nowhere { get; init; }
    public required string ColStock { get; init; }
    public required string ColReserved { get; init; }
    public required string ColAvailable { get; init; }
    public required string Here { get; init; }
    public required string ReserveAt { get; init; }
    public required string Place { get; init; }
    /// <summary>
    /// {qty} is free stock. AvailableQty gives stock minus reserved, rounded to three places and
    /// never below zero: 10 in stock with 4 reserved shows 6, and 3 with 5 reserved shows 0.
    /// </summary>
    public required string AvailableHint { get; init; }
    public required string Transfer { get; init; }
    public required string TransferHint { get; init; }
    public required string PickupThere { get; init; }
    public required string Quantity { get; init; }
    public required string CustomerName { get; init; }
    public required string CustomerPhone { get; init; }
    /// <summary>
    /// The label shows the yyyy-MM-dd form that Validate parses. Validate rejects a day before
    /// today by ordinal string comparison, which follows calendar order only because both values
    /// use this fixed form.
    /// </summary>
    public required string Until { get; init; }
    public required string UntilHint { get; init; }
    public required string Note { get; init; }
    public required string Submit { get; init; }
    /// <summary>
    /// ErrorText maps each PosReserveError to one of these five. Its default arm covers Until and
    /// any value not matched before it, so all of those show ErrUntil.
    /// </summary>
    public required string ErrPlace { get; init; }
    public required string ErrQty { get; init; }
    public required string ErrTooMany { get; init; }
    public required string ErrName { get; init; }
    public required string ErrUntil { get; init; }
    /// <summary>
    /// ErrShort takes {qty}, the free amount.
    /// </summary>
    public required string ErrShort { get; init; }
    public required string ErrUntracked { get; init; }
    public required string ErrSave { get; init; }
    /// <summary>
    /// ReservedToast takes {name}, {date} and {place}. One PosStockReserve.Fill call can pass all
    /// three pairs.
    /// </summary>
    public required string ReservedToast { get; init; }
    public required string TransferToast { get; init; }
    public required string ListEmpty { get; init; }
    /// <summary>
    /// These head the three lists from PosStockReserve.Group. Here holds reservations kept at this
    /// point with no transfer or a sent one. ToSend holds unsent transfers whose source is this
    /// point. Mine holds reservations ordered from here that are in neither other list. So a
    /// reservation ordered from here with an unsent transfer out of here shows only under ToSend.
    /// </summary>
    public required string GroupHere { get; init; }
    public required string GroupToSend { get; init; }
    public required string GroupMine { get; init; }
    /// <summary>
    /// GuardAsync offers HandOver and Close as the yes and no buttons of its confirm. HandOver
    /// links the reservation to the ticket, and Close stops the payment.
    /// </summary>
    public required string HandOver { get; init; }
    public required string Release { get; init; }
    public required string MarkSent { get; init; }
    public required string OpenTransfer { get; init; }
    public required string StatusSent { get; init; }
    public required string StatusRequested { get; init; }
    public required string StatusPickup { get; init; }
    public required string FromPlace { get; init; }
    public required string ToPlace { get; init; }
    public required string ConfirmRelease { get; init; }
    public required string ConfirmSent { get; init; }
    public required string ReleasedToast { get; init; }
    public required string SentToast { get; init; }
    public required string HandedToast { get; init; }
    public required string HandOverFailed { get; init; }
    /// <summary>
    /// Due compares the until day with today ordinally: an earlier day gives DueOverdue with tone
    /// "danger", the same day gives DueToday with "warning", and a later day gives DueLater with
    /// "info".
    /// </summary>
    public required string DueOverdue { get; init; }
    public required string DueToday { get; init; }
    public required string DueLater { get; init; }
    /// <summary>
    /// GuardAsk is filled with item, the reservation quantity, the customer name and the formatted
    /// until day. GuardAsync asks it about the first unlinked reservation whose quantity plus free
    /// stock covers the wanted amount. For example, wanting 5 with 2 free and holds of 1 and 3 asks
    /// about the 3. With holds of 1 and 2 instead, none covers it, so GuardShort shows with qty 2
    /// and the payment stops.
    /// </summary>
    public required string GuardTitle { get; init; }
    public required string GuardAsk { get; init; }
    public required string GuardShort { get; init; }
    /// <summary>
    /// OnPaidAsync returns false when any fulfil call throws, and that link stays in the list.
    /// </summary>
    public required string FulfilFailed { get; init; }

    /// <summary>
    /// Same rule as the school texts: a case-insensitive "ru" prefix gives Russian, and anything
    /// else, null included, gives English.
    /// </summary>
    public static PosStockReserveTexts ForLocale(string? locale) => (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    /// <summary>
    /// A single shared instance; init-only properties keep its strings fixed after this
    /// initializer.
    /// </summary>
    private static readonly PosStockReserveTexts Ru = new()
    {
        TitleStock = "Наличие в сети",
        TitleReserve = "Резерв под клиента",
        TitleList = "Резервы",
        TabStock = "Наличие",
        TabReserve = "Резерв",
        TabList = "Резервы",
        CmdNetwork = "Наличие в сети",
        CmdReserve = "Резерв товара",
        HintNoLine = "Выберите позицию в чеке",
        Loading = "Загружаем…",
        Unavailable = "Нет связи. Проверьте сеть.",
        LoadError = "Не загрузилось, повторите позже.",
        Retry = "Повторить",
        Refresh = "Обновить",
        Close = "Закрыть",
        Untracked = "Склад этот товар не ведёт.",
        Nowhere = "Свободного остатка нет нигде.",
        ColStock = "На складе",
        ColReserved = "В резерве",
        ColAvailable = "Свободно",
        Here = "здесь",
        ReserveAt = "Зарезервировать",
        Place = "Где",
        AvailableHint = "Свободно: {qty}",
        Transfer = "Привезти сюда",
        TransferHint = "Товар привезут с точки {place}.",
        PickupThere = "Клиент заберёт на точке {place}.",
        Quantity = "Количество",
        CustomerName = "Имя клиента",
        CustomerPhone = "Телефон",
        Until = "До (ГГГГ-ММ-ДД)",
        UntilHint = "После этого дня резерв снимается.",
        Note = "Комментарий",
        Submit = "Зарезервировать",
        ErrPlace = "Выберите точку",
        ErrQty = "Укажите количество",
        ErrTooMany = "Больше, чем свободно",
        ErrName = "Укажите имя клиента",
        ErrUntil = "Дата не раньше сегодняшней, ГГГГ-ММ-ДД",
        ErrShort = "Не хватает: свободно {qty}",
        ErrUntracked = "Склад этот товар не ведёт — резерв не поставить.",
        ErrSave = "Не сохранилось, повторите.",
        ReservedToast = "Зарезервировано для {name} до {date} · {place}",
        TransferToast = "привезут с {place}",
        ListEmpty = "Резервов нет.",
        GroupHere = "Держим здесь",
        GroupToSend = "Отправить отсюда",
        GroupMine = "Заказаны отсюда",
        HandOver = "Выдать",
        Release = "Снять резерв",
        MarkSent = "Отправлено",
        OpenTransfer = "Перевод",
        StatusSent = "В пути",
        StatusRequested = "Запрошено",
        StatusPickup = "Забрать на {place}",
        FromPlace = "с {place}",
        ToPlace = "на {place}",
        ConfirmRelease = "Снять резерв «{item}» для {name}?",
        ConfirmSent = "«{item}» отправлено на {place}?",
        ReleasedToast = "Резерв снят",
        SentToast = "Отмечено: отправлено на {place}",
        HandedToast = "«{item}» в чеке — резерв {name}",
        HandOverFailed = "Позиция не добавилась",
        DueOverdue = "просрочен",
        DueToday = "сегодня",
        DueLater = "ждёт",
        GuardTitle = "Товар в резерве",
        GuardAsk = "«{item}» × {qty} отложено для {name} до {date}. Выдаёте этот резерв?",
        GuardShort = "«{item}»: свободно только {qty}, остальное в резерве.",
        FulfilFailed = "Резерв не закрыт после оплаты — закройте в списке.",
    };

    private static readonly PosStockReserveTexts En = new()
    {
        TitleStock = "Network stock",
        TitleReserve = "Reserve for a customer",
        TitleList = "Reservations",
        TabStock = "Stock",
        TabReserve = "Reserve",
        TabList = "Reservations",
        CmdNetwork = "Network stock",
        CmdReserve = "Reserve item",
        HintNoLine = "Pick a line in the ticket",
        Loading = "Loading…",
        Unavailable = "No connection. Check the network.",
        LoadError = "Couldn't load, try again later.",
        Retry = "Retry",
        Refresh = "Refresh",
        Close = "Close",
        Untracked = "Stock isn't tracked for this item.",
        Nowhere = "No free stock anywhere.",
        ColStock = "In stock",
        ColReserved = "Reserved",
        ColAvailable = "Free",
        Here = "here",
        ReserveAt = "Reserve",
        Place = "Where",
        AvailableHint = "Free: {qty}",
        Transfer = "Bring it here",
        TransferHint = "It will be brought from {place}.",
        PickupThere = "The customer picks it up at {place}.",
        Quantity = "Quantity",
        CustomerName = "Customer name",
        CustomerPhone = "Phone",
        Until = "Until (YYYY-MM-DD)",
        UntilHint = "The hold ends after this day.",
        Note = "Note",
        Submit = "Reserve",
        ErrPlace = "Pick a place",
        ErrQty = "Enter a quantity",
        ErrTooMany = "More than is free",
        ErrName = "Enter the customer's name",
        ErrUntil = "A date from today on, YYYY-MM-DD",
        ErrShort = "Not enough: {qty} free",
        ErrUntracked = "Stock isn't tracked for this item; it can't be reserved.",
        ErrSave = "Not saved, try again.",
        ReservedToast = "Reserved for {name} until {date} · {place}",
        TransferToast = "coming from {place}",
        ListEmpty = "No reservations.",
        GroupHere = "Held here",
        GroupToSend = "To send from here",
        GroupMine = "Ordered from here",
        HandOver = "Hand over",
        Release = "Release",
        MarkSent = "Mark sent",
        OpenTransfer = "Transfer",
        StatusSent = "On the way",
        StatusRequested = "Requested",
        StatusPickup = "Pick up at {place}",
        FromPlace = "from {place}",
        ToPlace = "to {place}",
        ConfirmRelease = "Release “{item}” held for {name}?",
        ConfirmSent = "Was “{item}” sent to {place}?",
        ReleasedToast = "Reservation released",
        SentToast = "Marked as sent to {place}",
        HandedToast = "“{item}” is on the ticket: {name}'s reservation",
        HandOverFailed = "The line wasn't added",
        DueOverdue = "overdue",
        DueToday = "today",
        DueLater = "waiting",
        GuardTitle = "Item on hold",
        GuardAsk = "“{item}” × {qty} is held for {name} until {date}. Is this that reservation?",
        GuardShort = "“{item}”: only {qty} free, the rest is on hold.",
        FulfilFailed = "The reservation wasn't closed after payment; close it in the list.",
    };
}

/// <summary>Единицы остатка по языку: шт, кг, л, м; неизвестная единица пишется как есть.</summary>
public sealed record PosStockUnitTexts(string Pieces, string Kilograms, string Litres, string Metres)
{
    /// <summary>
    /// Uses the same prefix rule as PosStockReserveTexts.ForLocale, so one locale string gives
    /// units in the same language as the texts.
    /// </summary>
    public static PosStockUnitTexts ForLocale(string? locale) => (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    /// <summary>
    /// The match is exact and case-sensitive. Null, empty, "pcs" and "piece" give Pieces, while
    /// "KG" is returned as is. FormatQty(2.5, "kg", "ru", units) gives "2,5 кг", and with "en" and
    /// the English units it gives "2.5 kg".
    /// </summary>
    public string Of(string? unit) => unit switch
    {
        null or "" or "pcs" or "piece" => Pieces,
        "kg" => Kilograms,
        "l" => Litres,
        "m" => Metres,
        _ => unit,
    };

    /// <summary>
    /// The arguments are positional in the order Pieces, Kilograms, Litres, Metres. Swapping two
    /// would mislabel units without any build error.
    /// </summary>
    private static readonly PosStockUnitTexts Ru = new("шт", "кг", "л", "м");
    private static readonly PosStockUnitTexts En = new("pcs", "kg", "l", "m");
}
