/*
 * Holds the membership-sale strings in a Russian and an English set, chosen by locale prefix. It
 * also holds the short retry-prompt texts shown when the guest's card was charged but issuing
 * failed. Templated texts are stored as raw properties containing {amount} or {n}, and the small
 * helper methods fill them in. Both records hand out shared static instances.
 */
using System.Globalization;

namespace Garvora.Pos.Money.Membership;

/// <summary>Тексты продажи абонемента по языку интерфейса; английский, когда язык не русский.</summary>
public sealed record PosMembershipSaleTexts
{
    /// <summary>
    /// Every property is required, so an object initializer that leaves any text out fails to
    /// compile. A new language set must supply all of them.
    /// </summary>
    public required string Title { get; init; }
    public required string MenuAction { get; init; }
    public required string Loading { get; init; }
    public required string PlansLoadError { get; init; }
    public required string NoPlans { get; init; }
    public required string NoPlansHint { get; init; }
    public required string PlanLabel { get; init; }
    public required string PriceLabel { get; init; }
    public required string FreeGift { get; init; }
    public required string GuestLabel { get; init; }
    public required string NamePlaceholder { get; init; }
    public required string PhonePlaceholder { get; init; }
    /// <summary>
    /// Mirrors PosMembershipSale.GuestOk: with no phone the name must be blank too, otherwise the
    /// phone must pass PhoneE164. For example, 8 followed by ten digits becomes +7 followed by
    /// those ten digits.
    /// </summary>
    public required string GuestRequired { get; init; }
    public required string TenderLabel { get; init; }
    public required string Cash { get; init; }
    public required string Card { get; init; }
    public required string Split { get; init; }
    public required string SplitCashLabel { get; init; }
    /// <summary>
    /// Mirrors the split branch of PosMembershipSale.Split, which returns null unless the cash part
    /// is above zero and below the price. For a price of 1000 and cash of 400, the card rest is
    /// 600.
    /// </summary>
    public required string SplitInvalid { get; init; }
    public required string LiabilityHint { get; init; }
    public required string Cancel { get; init; }
    public required string Sell { get; init; }
    public required string Unlimited { get; init; }
    public required string Issued { get; init; }
    public required string CodeLabel { get; init; }
    public required string CodeOnceWarning { get; init; }
    public required string Done { get; init; }
    public required string SaveFailed { get; init; }
    public required string NoShift { get; init; }
    public required string NoTerminal { get; init; }
    public required string CardDeclined { get; init; }
    /// <summary>
    /// Raw templates; read them through PriceDiscount, SplitRest, Validity and Visits, which do the
    /// substitution.
    /// </summary>
    public required string PriceDiscountText { get; init; }
    public required string SplitRestText { get; init; }
    public required string ValidityText { get; init; }
    public required string VisitsText { get; init; }

    /// <summary>
    /// Each helper replaces one placeholder by ordinal match. Amounts arrive already formatted,
    /// while counts are printed with invariant culture so the digits don't depend on the current
    /// culture. Validity(6) on the English set gives "Valid for 6 months".
    /// </summary>
    public string PriceDiscount(string amount) => PriceDiscountText.Replace("{amount}", amount, StringComparison.Ordinal);
    public string SplitRest(string amount) => SplitRestText.Replace("{amount}", amount, StringComparison.Ordinal);
    public string Validity(int months) => ValidityText.Replace("{n}", months.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
    public string Visits(int visits) => VisitsText.Replace("{n}", visits.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);

    /// <summary>
    /// Uses the same rule as the layaway texts: a null or non-ru locale gets English, and any
    /// locale starting with "ru" in any case gets Russian.
    /// </summary>
    public static PosMembershipSaleTexts ForLocale(string? locale) => (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    /// <summary>
    /// Russian set; its placeholder names must match the helpers' literal {amount} and {n}.
    /// </summary>
    private static readonly PosMembershipSaleTexts Ru = new()
    {
        Title = "Продажа абонемента",
        MenuAction = "Продать абонемент",
        Loading = "Загружаем планы…",
        PlansLoadError = "Планы не загрузились",
        NoPlans = "Планов абонементов нет",
        NoPlansHint = "Планы заводятся в админке точки.",
        PlanLabel = "План",
        PriceLabel = "Цена",
        FreeGift = "Бесплатно — подарок",
        GuestLabel = "Гость",
        NamePlaceholder = "Имя",
        PhonePlaceholder = "Телефон",
        GuestRequired = "Укажите телефон гостя (или оставьте оба поля пустыми)",
        TenderLabel = "Оплата",
        Cash = "Наличные",
        Card = "Карта",
        Split = "Наличные + карта",
        SplitCashLabel = "Наличными",
        SplitInvalid = "Наличными — часть цены: больше нуля и меньше всей цены",
        LiabilityHint = "Абонемент — обязательство точки перед гостем.",
        Cancel = "Отмена",
        Sell = "Продать",
        Unlimited = "Без ограничения визитов",
        Issued = "Абонемент выдан",
        CodeLabel = "Код абонемента",
        CodeOnceWarning = "Код показывается один раз — продиктуйте или запишите его гостю.",
        Done = "Готово",
        SaveFailed = "Абонемент не выдан",
        NoShift = "Откройте смену, чтобы продавать",
        NoTerminal = "Терминал не подключён",
        CardDeclined = "Карта не прошла",
        PriceDiscountText = "Скидка {amount}",
        SplitRestText = "Картой {amount}",
        ValidityText = "Срок: {n} мес.",
        VisitsText = "Визитов: {n}",
    };

    /// <summary>
    /// English set, returned for a null locale and for every non-Russian locale.
    /// </summary>
    private static readonly PosMembershipSaleTexts En = new()
    {
        Title = "Membership sale",
        MenuAction = "Sell a membership",
        Loading = "Loading plans…",
        PlansLoadError = "Plans didn't load",
        NoPlans = "No membership plans",
        NoPlansHint = "Plans are set up in the location's admin.",
        PlanLabel = "Plan",
        PriceLabel = "Price",
        FreeGift = "Free: a gift",
        GuestLabel = "Guest",
        NamePlaceholder = "Name",
        PhonePlaceholder = "Phone",
        GuestRequired = "Enter the guest's phone (or leave both empty)",
        TenderLabel = "Payment",
        Cash = "Cash",
        Card = "Card",
        Split = "Cash + card",
        SplitCashLabel = "In cash",
        SplitInvalid = "The cash part must be above zero and below the price",
        LiabilityHint = "A membership is owed to the guest.",
        Cancel = "Cancel",
        Sell = "Sell",
        Unlimited = "Unlimited visits",
        Issued = "Membership issued",
        CodeLabel = "Membership code",
        CodeOnceWarning = "The code is shown once: tell it to the guest or write it down.",
        Done = "Done",
        SaveFailed = "The membership wasn't issued",
        NoShift = "Open a shift to sell",
        NoTerminal = "No card terminal",
        CardDeclined = "The card was declined",
        PriceDiscountText = "Discount {amount}",
        SplitRestText = "By card {amount}",
        ValidityText = "Valid for {n} months",
        VisitsText = "{n} visits",
    };
}

/// <summary>Тексты вопроса о повторе, когда карта гостя списана, а выдача в облаке не прошла.</summary>
public sealed record StoredValueRetryTexts(string Title, string MembershipMessage, string Retry, string Close)
{
    /// <summary>
    /// Chooses between the two positional instances by the same ru-prefix rule.
    /// </summary>
    public static StoredValueRetryTexts ForLocale(string? locale) => (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    /// <summary>
    /// Arguments follow the record's parameter order: Title, MembershipMessage, Retry, Close. All
    /// four are strings, so swapping two still compiles and silently swaps the texts.
    /// </summary>
    private static readonly StoredValueRetryTexts Ru = new("Оплата прошла, выдача — нет", "Карта гостя списана, но абонемент не выдан. Повторите выдачу — деньги второй раз не списываются.", "Повторить", "Закрыть");
    private static readonly StoredValueRetryTexts En = new("Paid, not issued", "The guest's card was charged but the membership wasn't issued. Retry issuing: no money is taken twice.", "Retry", "Close");
}
