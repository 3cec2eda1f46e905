namespace Garvora.Pos.Service.FeatureCommands;

/// <summary>Тексты функций дока на языке кассы (русский; английский для "en").</summary>
public sealed record PosFeatureCommandsTexts
{
    public string GiftCardBalance { get; init; } = "";
    public string LineDiscount { get; init; } = "";
    public string LineDiscountRemove { get; init; } = "";
    public string PromoCode { get; init; } = "";
    public string TipsDeclare { get; init; } = "";
    public string FiscalOps { get; init; } = "";
    public string FiscalDebts { get; init; } = "";
    public string PrecheckLang { get; init; } = "";
    public string DiscountsOff { get; init; } = "";
    public string PickLine { get; init; } = "";
    public string CouponOn { get; init; } = "";
    public string FiscalOnlyRu { get; init; } = "";
    public string FiscalDebtsNone { get; init; } = "";
    public string NoGuestLangs { get; init; } = "";
    public string Close { get; init; } = "";
    public string GcNumber { get; init; } = "";
    public string GcCheck { get; init; } = "";
    public string GcDown { get; init; } = "";
    public string GcUnknown { get; init; } = "";
    public string GcReadOnly { get; init; } = "";
    public string GcBalanceOf { get; init; } = "";
    public string GcFailed { get; init; } = "";

    public static string Fill(string template, string key, string value) => template.Replace("{" + key + "}", value);

    public static PosFeatureCommandsTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    private static readonly PosFeatureCommandsTexts Ru = new()
    {
        GiftCardBalance = "Остаток подарочной карты",
        LineDiscount = "Скидка на строку",
        LineDiscountRemove = "Снять скидку со строки",
        PromoCode = "Промокод",
        TipsDeclare = "Заявить чаевые",
        FiscalOps = "Фискальные операции",
        FiscalDebts = "Неотправленные чеки",
        PrecheckLang = "Язык пречека",
        DiscountsOff = "Скидки на этой точке выключены",
        PickLine = "Выберите строку чека",
        CouponOn = "Купон уже на чеке",
        FiscalOnlyRu = "Только для точек в России",
        FiscalDebtsNone = "Неотправленных чеков нет",
        NoGuestLangs = "Для точки не заданы языки гостя",
        Close = "Закрыть",
        GcNumber = "Номер карты",
        GcCheck = "Проверить",
        GcDown = "Сервис карт недоступен — показан последний известный остаток",
        GcUnknown = "Карта не найдена",
        GcReadOnly = "Только просмотр: карта не списывается и не пополняется",
        GcBalanceOf = "Карта •••• {last4}",
        GcFailed = "Не удалось проверить карту",
    };

    private static readonly PosFeatureCommandsTexts En = new()
    {
        GiftCardBalance = "Gift card balance",
        LineDiscount = "Line discount",
        LineDiscountRemove = "Remove line discount",
        PromoCode = "Promo code",
        TipsDeclare = "Declare tips",
        FiscalOps = "Fiscal operations",
        FiscalDebts = "Unsent receipts",
        PrecheckLang = "Pre-check language",
        DiscountsOff = "Discounts are off at this location",
        PickLine = "Select a ticket line",
        CouponOn = "A coupon is already on the ticket",
        FiscalOnlyRu = "Only for locations in Russia",
        FiscalDebtsNone = "No unsent receipts",
        NoGuestLangs = "No guest languages set for this location",
        Close = "Close",
        GcNumber = "Card number",
        GcCheck = "Check",
        GcDown = "Card service unavailable — last known balance shown",
        GcUnknown = "Card not found",
        GcReadOnly = "View only: the card is neither charged nor loaded",
        GcBalanceOf = "Card •••• {last4}",
        GcFailed = "Could not check the card",
    };
}
