/*
 * Holds the delivery-panel strings for the till in two fixed sets, Russian and English, built once
 * as static instances and handed out by ForLocale. Callers read properties from the returned
 * instance. The record never fills the {n} and {amount} tokens in its strings, so whoever shows
 * them must replace them. Both sets are shared, so callers get the same object each time, and
 * init-only properties keep it from being changed after construction.
 */
namespace Garvora.Pos.Taking;

/// <summary>Тексты доставки на языке кассы (русский; английский для "en").</summary>
public sealed record PosDeliveryTexts
{
    /// <summary>
    /// Every property defaults to an empty string rather than null, so an instance built without a
    /// value shows nothing instead of failing.
    /// </summary>
    public string Title { get; init; } = "";
    public string NameLabel { get; init; } = "";
    public string NamePlaceholder { get; init; } = "";
    public string PhoneLabel { get; init; } = "";
    public string AddressLabel { get; init; } = "";
    public string AddressPlaceholder { get; init; } = "";
    public string NotesPlaceholder { get; init; } = "";
    public string ZoneLabel { get; init; } = "";
    /// <summary>
    /// DistanceKm and EtaMinutes carry a {n} token: "{n} км" becomes "3 км" once a caller
    /// substitutes 3.
    /// </summary>
    public string DistanceKm { get; init; } = "";
    public string EtaMinutes { get; init; } = "";
    public string Fee { get; init; } = "";
    public string FeeLabel { get; init; } = "";
    public string FeeRecalc { get; init; } = "";
    public string Calc { get; init; } = "";
    public string Stale { get; init; } = "";
    public string NotFound { get; init; } = "";
    public string OutsideZone { get; init; } = "";
    /// <summary>
    /// BelowMinOrder carries {amount}, which the caller fills with the formatted minimum.
    /// </summary>
    public string BelowMinOrder { get; init; } = "";
    public string FreeByThreshold { get; init; } = "";
    public string PayLabel { get; init; } = "";
    /// <summary>
    /// The three payment labels come in the same order as the three codes in PosDeliveryPay.All,
    /// but nothing here links a code to its label.
    /// </summary>
    public string PayCash { get; init; } = "";
    public string PayCardOnDelivery { get; init; } = "";
    public string PayOnline { get; init; } = "";
    public string Edit { get; init; } = "";
    public string Save { get; init; } = "";
    public string Cancel { get; init; } = "";
    public string DetailsRequired { get; init; } = "";
    public string SendToCourier { get; init; } = "";
    public string SentToCourier { get; init; } = "";

    /// <summary>
    /// Only a locale starting with "en", in any case, picks English. "en-GB" and "EN" give En,
    /// while null, empty, "ru" or "de" all fall back to Ru.
    /// </summary>
    public static PosDeliveryTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    /// <summary>
    /// Ru and En are the only two instances ForLocale returns. Adding a language means a new set
    /// here and a new branch above.
    /// </summary>
    private static readonly PosDeliveryTexts Ru = new()
    {
        Title = "Доставка",
        NameLabel = "Имя",
        NamePlaceholder = "Имя гостя",
        PhoneLabel = "Телефон",
        AddressLabel = "Адрес",
        AddressPlaceholder = "Улица, дом, квартира",
        NotesPlaceholder = "Подъезд, этаж, домофон",
        ZoneLabel = "Зона",
        DistanceKm = "{n} км",
        EtaMinutes = "{n} мин",
        Fee = "Доставка",
        FeeLabel = "Стоимость доставки",
        FeeRecalc = "Пересчитать",
        Calc = "Рассчитать",
        Stale = "Адрес изменён — пересчитайте доставку",
        NotFound = "Адрес не найден",
        OutsideZone = "Адрес вне зоны доставки",
        BelowMinOrder = "Минимальный заказ для доставки — {amount}",
        FreeByThreshold = "Доставка бесплатно",
        PayLabel = "Оплата",
        PayCash = "Наличными курьеру",
        PayCardOnDelivery = "Картой курьеру",
        PayOnline = "Оплачено онлайн",
        Edit = "Изменить",
        Save = "Сохранить",
        Cancel = "Отмена",
        DetailsRequired = "Заполните телефон и адрес доставки",
        SendToCourier = "Передать курьеру",
        SentToCourier = "Заказ передан курьеру",
    };

    private static readonly PosDeliveryTexts En = new()
    {
        Title = "Delivery",
        NameLabel = "Name",
        NamePlaceholder = "Guest name",
        PhoneLabel = "Phone",
        AddressLabel = "Address",
        AddressPlaceholder = "Street, house, flat",
        NotesPlaceholder = "Entrance, floor, intercom",
        ZoneLabel = "Zone",
        DistanceKm = "{n} km",
        EtaMinutes = "{n} min",
        Fee = "Delivery",
        FeeLabel = "Delivery fee",
        FeeRecalc = "Recalculate",
        Calc = "Calculate",
        Stale = "Address changed — recalculate delivery",
        NotFound = "Address not found",
        OutsideZone = "Address outside the delivery zone",
        BelowMinOrder = "Minimum order for delivery is {amount}",
        FreeByThreshold = "Free delivery",
        PayLabel = "Payment",
        PayCash = "Cash to courier",
        PayCardOnDelivery = "Card to courier",
        PayOnline = "Paid online",
        Edit = "Edit",
        Save = "Save",
        Cancel = "Cancel",
        DetailsRequired = "Fill in the delivery phone and address",
        SendToCourier = "Send to courier",
        SentToCourier = "Order sent to courier",
    };
}
