/*
 * Holds the payment-window wording for quick tenders, foreign cash, round-up donations, cash
 * rounding and the paper report lines, in Russian and English. ForLocale returns one of two shared
 * instances. Templates carry named placeholders, noted in the comments above them, that Fill
 * replaces from name–value pairs in one call. FxRateLine, for instance, needs code, rate, local
 * and date together.
 */
namespace Garvora.Pos.Money;

/// <summary>Тексты разделов окна оплаты (быстрые способы, валюта, пожертвование, округление); английский, когда язык не русский.</summary>
public sealed record PayOptionsTexts
{
    public string TenderSection { get; init; } = "";
    public string TenderConfigure { get; init; } = "";
    public string TenderEmpty { get; init; } = "";
    public string FxSection { get; init; } = "";
    public string FxConfigure { get; init; } = "";
    public string FxEmpty { get; init; } = "";
    /// <summary>{code}</summary>
    public string FxDue { get; init; } = "";
    /// <summary>{code} {rate} {local} {date}</summary>
    public string FxRateLine { get; init; } = "";
    public string FxRateStale { get; init; } = "";
    /// <summary>{code}</summary>
    public string FxReceived { get; init; } = "";
    public string FxEquivalent { get; init; } = "";
    /// <summary>{amount}</summary>
    public string FxShort { get; init; } = "";
    /// <summary>{local}</summary>
    public string FxChange { get; init; } = "";
    public string DonateNoFund { get; init; } = "";
    public string DonateConfigure { get; init; } = "";
    public string DonateNone { get; init; } = "";
    /// <summary>{total} {fund}</summary>
    public string DonateButton { get; init; } = "";
    /// <summary>{amount}</summary>
    public string DonateTail { get; init; } = "";
    /// <summary>{amount}</summary>
    public string RoundingLine { get; init; } = "";
    public string RoundingDownOnly { get; init; } = "";
    public string PaperReportRounding { get; init; } = "";
    public string PaperReportDonations { get; init; } = "";
    public string PaperReportDonationsNote { get; init; } = "";

    /// <summary>Подставляет значения вместо «{имя}».</summary>
    public static string Fill(string template, params (string Name, string Value)[] values)
    {
        // Pairs are applied in the order given, and each replaces every occurrence. For example,
        // Fill("Round up to {total} for {fund}", ("total", "10.00"), ("fund", "Shelter")) gives
        // "Round up to 10.00 for Shelter". A value that itself contains a later placeholder would
        // be replaced too.
        foreach (var (name, value) in values) template = template.Replace("{" + name + "}", value);
        // A name with no pair stays in the result as its literal "{name}".
        return template;
    }

    /// <summary>
    /// Russian only for locales starting with "ru" (any case); null, empty and everything else get
    /// English. Both instances are shared, and being init-only they are not changed after creation.
    /// </summary>
    public static PayOptionsTexts ForLocale(string? locale) => (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    /// <summary>
    /// A property left out here keeps its "" default and shows blank. The Russian DonateButton adds
    /// guillemets around {fund}, so callers pass the bare fund name.
    /// </summary>
    private static readonly PayOptionsTexts Ru = new()
    {
        TenderSection = "Быстрые способы", TenderConfigure = "Настроить", TenderEmpty = "Быстрых способов оплаты пока нет.",
        FxSection = "Наличные в валюте", FxConfigure = "Курсы", FxEmpty = "Валюты для приёма наличных не настроены.",
        FxDue = "К оплате в {code}", FxRateLine = "1 {code} = {rate} {local} · курс от {date}", FxRateStale = "Курс не сегодняшний — проверьте его.",
        FxReceived = "Получено, {code}", FxEquivalent = "В своей валюте по курсу", FxShort = "Не хватает {amount}", FxChange = "Сдача в {local}",
        DonateNoFund = "Фонд для округления не выбран.", DonateConfigure = "Настроить", DonateNone = "Сумма уже круглая — округлять нечего.",
        DonateButton = "Округлить до {total} в пользу «{fund}»", DonateTail = "+{amount}",
        RoundingLine = "Округление наличных: {amount}", RoundingDownOnly = "только вниз",
        PaperReportRounding = "Округление наличных", PaperReportDonations = "Пожертвования",
        PaperReportDonationsNote = "Пожертвования — деньги фондов, не выручка: передайте их фонду.",
    };

    /// <summary>
    /// Sets the same properties as Ru. The English DonateButton has no quotes around {fund}, so the
    /// same bare fund name works in both languages.
    /// </summary>
    private static readonly PayOptionsTexts En = new()
    {
        TenderSection = "Quick tenders", TenderConfigure = "Set up", TenderEmpty = "No quick tenders yet.",
        FxSection = "Foreign cash", FxConfigure = "Rates", FxEmpty = "No foreign currencies are set up for cash.",
        FxDue = "Due in {code}", FxRateLine = "1 {code} = {rate} {local} · rate of {date}", FxRateStale = "The rate is not today's; check it.",
        FxReceived = "Received, {code}", FxEquivalent = "Local equivalent", FxShort = "Short by {amount}", FxChange = "Change in {local}",
        DonateNoFund = "No fund is chosen for round-ups.", DonateConfigure = "Set up", DonateNone = "The amount is already round.",
        DonateButton = "Round up to {total} for {fund}", DonateTail = "+{amount}",
        RoundingLine = "Cash rounding: {amount}", RoundingDownOnly = "down only",
        PaperReportRounding = "Cash rounding", PaperReportDonations = "Donations",
        PaperReportDonationsNote = "Donations belong to the funds, not the takings: hand them over to the fund.",
    };
}
