/*
 * Holds the free-price dialog and palette wording for Russian and English, including a text for
 * each refusal code the free-price rules return and display names for reason codes. ForLocale
 * hands out one of two shared instances. Callers look up refusal and reason text by code and fill
 * the {amount}, {price}, {pct} and {max} placeholders with Fill. The fallback here is Russian:
 * only a locale starting with "en" gets English.
 */
namespace Garvora.Pos.Money.FreePrice;

/// <summary>Тексты свободной цены на языке кассы (русский; английский для "en").</summary>
public sealed record PosFreePriceTexts
{
    public string OpenAmount { get; init; } = "";
    public string PriceOverride { get; init; } = "";
    public string DefaultName { get; init; } = "";
    public string Amount { get; init; } = "";
    public string Qty { get; init; } = "";
    public string Name { get; init; } = "";
    public string Reason { get; init; } = "";
    public string ReasonText { get; init; } = "";
    public string ReasonNoList { get; init; } = "";
    public string PinNote { get; init; } = "";
    public string Add { get; init; } = "";
    public string Apply { get; init; } = "";
    public string Cancel { get; init; } = "";
    public string AddedToast { get; init; } = "";
    public string ChangedToast { get; init; } = "";
    public string NewPrice { get; init; } = "";
    public string BasePrice { get; init; } = "";
    public string ResetPrice { get; init; } = "";
    /// <summary>
    /// Down and Up match the "down" and "up" Direction of a line-price verdict and take {pct}.
    /// Example: a line cut from menu price 200 to 150 has Percent 25, PercentText gives "25", and
    /// the English text reads "25% below menu price".
    /// </summary>
    public string Down { get; init; } = "";
    public string Up { get; init; } = "";
    /// <summary>
    /// PosFreePriceCommands.Hint returns this for the custom-price command when the context has no
    /// selected line.
    /// </summary>
    public string PickLine { get; init; } = "";
    /// <summary>
    /// Repeats the "feature.off" entry of Refusals; the palette hint reads it directly instead of
    /// looking it up by code.
    /// </summary>
    public string RefusalFeatureOff { get; init; } = "";
    /// <summary>
    /// Set only in the two instances below. Keys are the refusal codes produced by PosFreePrice's
    /// rules, LineRefusal included, plus "order.locked". The "amount.limit" text keeps a {max}
    /// placeholder for the caller to fill. The default is empty, so an instance built without it
    /// returns null for every code.
    /// </summary>
    private IReadOnlyDictionary<string, string> Refusals { get; init; } = new Dictionary<string, string>();
    /// <summary>
    /// Keys match the default PosFreePriceSettings.Reasons codes; a location's own code has no
    /// entry here, and ReasonLabel shows that code itself.
    /// </summary>
    private IReadOnlyDictionary<string, string> ReasonNames { get; init; } = new Dictionary<string, string>();

    /// <summary>Текст отказа по коду; null — код незнакомый.</summary>
    public string? RefusalText(string? code) => code is not null && Refusals.TryGetValue(code, out var s) ? s : null;

    /// <summary>Название причины; незнакомый код показывается как есть.</summary>
    public string ReasonLabel(string code) => ReasonNames.TryGetValue(code, out var s) ? s : code;

    /// <summary>
    /// Replaces every occurrence of one {key}, so templates with several placeholders need one call
    /// per key, and a template without the key comes back unchanged. Example: Fill(AddedToast,
    /// "amount", "12.50") gives "Added: 12.50" in English.
    /// </summary>
    public static string Fill(string template, string key, string value) => template.Replace("{" + key + "}", value);

    /// <summary>
    /// "en-GB" or "EN" give English; null, "ru" or "de" give Russian.
    /// </summary>
    public static PosFreePriceTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    private static readonly PosFreePriceTexts Ru = new()
    {
        OpenAmount = "Товар по цене",
        PriceOverride = "Произвольная цена",
        DefaultName = "Товар",
        Amount = "Цена",
        Qty = "Количество",
        Name = "Название",
        Reason = "Причина",
        ReasonText = "Комментарий",
        ReasonNoList = "Причины для точки не заданы",
        PinNote = "Нужен PIN менеджера",
        Add = "Добавить",
        Apply = "Применить",
        Cancel = "Отмена",
        AddedToast = "Добавлено: {amount}",
        ChangedToast = "Цена изменена",
        NewPrice = "Новая цена",
        BasePrice = "Цена меню: {price}",
        ResetPrice = "Вернуть цену меню",
        Down = "Ниже цены меню на {pct}%",
        Up = "Выше цены меню на {pct}%",
        PickLine = "Выберите строку чека",
        RefusalFeatureOff = "Свободная цена на этой точке выключена",
        Refusals = new Dictionary<string, string>
        {
            ["feature.off"] = "Свободная цена на этой точке выключена",
            ["amount.invalid"] = "Введите цену больше нуля",
            ["qty.invalid"] = "Введите количество",
            ["amount.limit"] = "Цена больше допустимой ({max})",
            ["price.invalid"] = "Введите цену",
            ["reason.unknown"] = "Такой причины нет в списке точки",
            ["order.locked"] = "Заказ оплачивается — цены не меняются",
            ["line.sent"] = "Строка уже на кухне — цену не изменить",
            ["line.comped"] = "На строке скидка или угощение — сначала снимите их",
            ["line.weighed"] = "Весовой товар — цена из весов",
        },
        ReasonNames = new Dictionary<string, string>
        {
            ["no_card"] = "Нет карточки товара",
            ["price_error"] = "Ошибка цены",
            ["damaged"] = "Повреждён",
            ["promo"] = "Акция",
        },
    };

    private static readonly PosFreePriceTexts En = new()
    {
        OpenAmount = "Item by price",
        PriceOverride = "Custom price",
        DefaultName = "Item",
        Amount = "Price",
        Qty = "Quantity",
        Name = "Name",
        Reason = "Reason",
        ReasonText = "Comment",
        ReasonNoList = "No reasons set for this location",
        PinNote = "Manager PIN required",
        Add = "Add",
        Apply = "Apply",
        Cancel = "Cancel",
        AddedToast = "Added: {amount}",
        ChangedToast = "Price changed",
        NewPrice = "New price",
        BasePrice = "Menu price: {price}",
        ResetPrice = "Back to menu price",
        Down = "{pct}% below menu price",
        Up = "{pct}% above menu price",
        PickLine = "Select a ticket line",
        RefusalFeatureOff = "Free price is off at this location",
        Refusals = new Dictionary<string, string>
        {
            ["feature.off"] = "Free price is off at this location",
            ["amount.invalid"] = "Enter a price above zero",
            ["qty.invalid"] = "Enter a quantity",
            ["amount.limit"] = "Price above the limit ({max})",
            ["price.invalid"] = "Enter a price",
            ["reason.unknown"] = "This reason is not in the location's list",
            ["order.locked"] = "The order is being paid — prices can't change",
            ["line.sent"] = "The line is already in the kitchen",
            ["line.comped"] = "The line has a discount or comp — remove it first",
            ["line.weighed"] = "Weighed item — the price comes from the scale",
        },
        ReasonNames = new Dictionary<string, string>
        {
            ["no_card"] = "No item card",
            ["price_error"] = "Price error",
            ["damaged"] = "Damaged",
            ["promo"] = "Promotion",
        },
    };
}
