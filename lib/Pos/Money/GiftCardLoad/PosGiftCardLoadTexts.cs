/*
 * Provides the gift card top-up window's wording in Russian or English. A locale starting with
 * "ru", in any case, selects Russian; null or any other locale selects English. Callers take a
 * template from the instance ForLocale returns and fill its {last4}, {balance}, {amount}, {card}
 * and {method} placeholders with Fill, one call per name. PosGiftCardLoad.ModeCaption and
 * BlockedText choose among the mode and blocked texts here.
 */
namespace Garvora.Pos.Money.GiftCardLoad;

/// <summary>Тексты пополнения подарочной карты по языку интерфейса; английский, когда язык не русский.</summary>
public sealed record PosGiftCardLoadTexts
{
    /// <summary>
    /// Every property is required, so a new one that is not set in both the Ru and En initializers
    /// below fails to compile rather than showing an empty string.
    /// </summary>
    public required string Title { get; init; }
    public required string Command { get; init; }
    public required string CardSection { get; init; }
    public required string NumberLabel { get; init; }
    public required string NumberHint { get; init; }
    public required string Check { get; init; }
    public required string CheckButton { get; init; }
    public required string Checking { get; init; }
    public required string NotFound { get; init; }
    /// <summary>
    /// BlockedText maps reason "expired" to BlockedExpired, "invalid" to BlockedInvalid and any
    /// other reason to BlockedOther.
    /// </summary>
    public required string BlockedInvalid { get; init; }
    public required string BlockedExpired { get; init; }
    public required string BlockedOther { get; init; }
    public required string StateLoad { get; init; }
    /// <summary>
    /// ModeCaption shows this for a Load mode, filling only {last4} from Load.Last4; StateLoad also
    /// carries {balance}.
    /// </summary>
    public required string ModeLoad { get; init; }
    /// <summary>
    /// ModeCaption shows StateNewPool when the Activate mode has InPool set and StateNew otherwise;
    /// LookupAsync itself returns Activate only with InPool false.
    /// </summary>
    public required string StateNew { get; init; }
    public required string StateNewPool { get; init; }
    public required string AmountLabel { get; init; }
    public required string Method { get; init; }
    public required string MethodCash { get; init; }
    public required string MethodCard { get; init; }
    public required string Credit { get; init; }
    /// <summary>
    /// Load and Activate have paired texts, ConfirmLoad/ConfirmActivate,
    /// SummaryLoad/SummaryActivate and DoneLoad/DoneActivate, and each pair takes the same
    /// placeholders.
    /// </summary>
    public required string ConfirmLoad { get; init; }
    public required string ConfirmActivate { get; init; }
    public required string SummaryLoad { get; init; }
    public required string SummaryActivate { get; init; }
    public required string DoneLoad { get; init; }
    public required string DoneActivate { get; init; }
    /// <summary>
    /// Pairs with the Duplicate flag that LoadAsync reads from the load response.
    /// </summary>
    public required string DoneDuplicate { get; init; }
    public required string DoneClose { get; init; }
    public required string Busy { get; init; }
    public required string SaveFailed { get; init; }
    public required string NoTerminal { get; init; }
    public required string CardDeclined { get; init; }
    public required string ChargedRetry { get; init; }

    /// <summary>
    /// Example: "ru-RU" and "RU" give Russian; null, "" and "en-US" give English.
    /// </summary>
    public static PosGiftCardLoadTexts ForLocale(string? locale) => (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    /// <summary>Подставляет значение в {name}.</summary>
    public static string Fill(string template, string name, string value) => template.Replace("{" + name + "}", value, StringComparison.Ordinal);

    private static readonly PosGiftCardLoadTexts Ru = new()
    {
        Title = "Пополнение подарочной карты",
        Command = "Пополнить карту",
        CardSection = "Карта",
        NumberLabel = "Номер карты",
        NumberHint = "Отсканируйте карту или введите номер.",
        Check = "Проверить",
        CheckButton = "Проверить карту",
        Checking = "Проверяем…",
        NotFound = "Карта не проверена — повторите",
        BlockedInvalid = "Это не номер карты",
        BlockedExpired = "Срок карты истёк — пополнить нельзя",
        BlockedOther = "Карту пополнить нельзя",
        StateLoad = "Карта ··{last4}: остаток {balance}",
        ModeLoad = "Пополнение карты ··{last4}",
        StateNew = "Новая карта — будет выпущена пополнением",
        StateNewPool = "Новая карта из выданных точке — будет выпущена пополнением",
        AmountLabel = "Сумма",
        Method = "Способ оплаты",
        MethodCash = "Наличные",
        MethodCard = "Карта",
        Credit = "Пополнить",
        ConfirmLoad = "Пополнить на {amount}",
        ConfirmActivate = "Выпустить на {amount}",
        SummaryLoad = "{card}: +{amount}, {method}",
        SummaryActivate = "{card}: выпуск на {amount}, {method}",
        DoneLoad = "Карта ··{last4} пополнена. Остаток {balance}",
        DoneActivate = "Карта ··{last4} выпущена. Остаток {balance}",
        DoneDuplicate = "Эта операция уже была записана — деньги не взяты второй раз",
        DoneClose = "Готово",
        Busy = "Идёт запись…",
        SaveFailed = "Пополнение не записано",
        NoTerminal = "Терминал не подключён",
        CardDeclined = "Карта не прошла",
        ChargedRetry = "Повторить запись",
    };

    private static readonly PosGiftCardLoadTexts En = new()
    {
        Title = "Gift card top-up",
        Command = "Top up a card",
        CardSection = "Card",
        NumberLabel = "Card number",
        NumberHint = "Scan the card or type its number.",
        Check = "Check",
        CheckButton = "Check the card",
        Checking = "Checking…",
        NotFound = "The card couldn't be checked; try again",
        BlockedInvalid = "That isn't a card number",
        BlockedExpired = "The card has expired and can't be topped up",
        BlockedOther = "This card can't be topped up",
        StateLoad = "Card ··{last4}: balance {balance}",
        ModeLoad = "Top-up of card ··{last4}",
        StateNew = "New card: the top-up issues it",
        StateNewPool = "New card from this location's stock: the top-up issues it",
        AmountLabel = "Amount",
        Method = "Payment method",
        MethodCash = "Cash",
        MethodCard = "Card",
        Credit = "Top up",
        ConfirmLoad = "Top up {amount}",
        ConfirmActivate = "Issue for {amount}",
        SummaryLoad = "{card}: +{amount}, {method}",
        SummaryActivate = "{card}: issued for {amount}, {method}",
        DoneLoad = "Card ··{last4} topped up. Balance {balance}",
        DoneActivate = "Card ··{last4} issued. Balance {balance}",
        DoneDuplicate = "This operation was already recorded; no money was taken twice",
        DoneClose = "Done",
        Busy = "Recording…",
        SaveFailed = "The top-up wasn't recorded",
        NoTerminal = "No card terminal",
        CardDeclined = "The card was declined",
        ChargedRetry = "Retry recording",
    };
}
