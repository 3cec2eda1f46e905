/*
 * Supplies every user-facing string of the card-hold flow in two fixed sets, Russian and English,
 * chosen by ForLocale. Entries with braces, such as {amount}, {card}, {terminal}, {hours} and
 * {hold}, carry placeholders that nothing in this record replaces.
 */
namespace Garvora.Pos.Hotel;

/// <summary>Тексты холда карты под счёт гостя по языку интерфейса; английский, когда язык не русский.</summary>
public sealed record BarPreauthTexts
{
    /// <summary>
    /// Every member is required, so the Ru and En initializers must each set it; a new string added
    /// here fails to compile until both sets give it a value.
    /// </summary>
    public required string Title { get; init; }
    public required string Command { get; init; }
    public required string Intro { get; init; }
    public required string AmountLabel { get; init; }
    public required string AmountHint { get; init; }
    public required string Place { get; init; }
    public required string Placing { get; init; }
    /// <summary>
    /// The {terminal} placeholder appears in both sets, so any replacement has to work for either
    /// language.
    /// </summary>
    public required string TapCard { get; init; }
    public required string Checking { get; init; }
    /// <summary>
    /// Fits the path of BarPreauth.ResumeHoldAsync, which continues a hold left in the pending
    /// journal under the same operation id.
    /// </summary>
    public required string PendingFound { get; init; }
    public required string Held { get; init; }
    public required string Declined { get; init; }
    /// <summary>
    /// Fits PlaceHoldResult.Unknown: the terminal gave no reply, and the journal entry is kept for
    /// a later check.
    /// </summary>
    public required string Unknown { get; init; }
    public required string CheckAgain { get; init; }
    /// <summary>
    /// Fits PlaceHoldResult.Unsupported, which BarPreauth returns only when the terminal's reason
    /// is exactly "unsupported".
    /// </summary>
    public required string Unsupported { get; init; }
    /// <summary>
    /// NoTerminal and NeedFolio are what BarPreauth.OffReason returns; a missing folio is checked
    /// first, so NeedFolio wins when both are missing.
    /// </summary>
    public required string NoTerminal { get; init; }
    public required string NeedFolio { get; init; }
    public required string SaveFailed { get; init; }
    public required string ActiveHold { get; init; }
    public required string ActiveHoldHint { get; init; }
    /// <summary>
    /// {hours} is the hold's age; BarPreauth.HoldIsStale marks a hold stale from StaleHours, 72
    /// hours, on.
    /// </summary>
    public required string Stale { get; init; }
    public required string Release { get; init; }
    /// <summary>
    /// ReleaseConfirmTitle and ReleaseConfirm together form the confirmation before a release;
    /// ReleaseConfirm names the blocked {amount}.
    /// </summary>
    public required string ReleaseConfirmTitle { get; init; }
    public required string ReleaseConfirm { get; init; }
    public required string Released { get; init; }
    public required string ReleaseFailed { get; init; }
    public required string Close { get; init; }
    /// <summary>
    /// The settle texts combine {hold} with {amount}; SettleExceeds needs both, the amount and the
    /// hold it goes over.
    /// </summary>
    public required string SettleBadge { get; init; }
    public required string SettleExceeds { get; init; }
    public required string SettleCaptured { get; init; }
    public required string SettleCaptureRefused { get; init; }
    public required string SettleCaptureUnknown { get; init; }
    public required string SettleCaptureUnavailable { get; init; }
    public required string SettleReleased { get; init; }
    public required string SettleReleaseFailed { get; init; }

    /// <summary>
    /// Any locale that begins with "ru" in any letter case, for example "ru-RU" or "RU", gets
    /// Russian; null, empty and every other value fall back to English.
    /// </summary>
    public static BarPreauthTexts ForLocale(string? locale) => (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    /// <summary>
    /// A single shared instance, built once and returned by every ForLocale call that picks
    /// Russian.
    /// </summary>
    private static readonly BarPreauthTexts Ru = new()
    {
        Title = "Холд карты под счёт",
        Command = "Холд карты",
        Intro = "Поставьте холд на карту гостя: сумма блокируется, списание — при расчёте по счёту.",
        AmountLabel = "Сумма холда",
        AmountHint = "Обычно — ожидаемый счёт бара с запасом.",
        Place = "Поставить холд",
        Placing = "Ставим…",
        TapCard = "Приложите карту к терминалу {terminal}",
        Checking = "Проверяем терминал…",
        PendingFound = "Продолжаем незаконченный холд…",
        Held = "Холд {amount} на {card}",
        Declined = "Холд не прошёл",
        Unknown = "Терминал не ответил: холд мог встать. Проверьте ещё раз.",
        CheckAgain = "Проверить",
        Unsupported = "Терминал не ставит холды",
        NoTerminal = "Терминал не подключён",
        NeedFolio = "У чека нет счёта гостя",
        SaveFailed = "Холд не записан в счёт:",
        ActiveHold = "Холд {amount} · {card}",
        ActiveHoldHint = "Снимите холд, если гость платит иначе.",
        Stale = "Холду {hours} ч — банк может его снять",
        Release = "Снять холд",
        ReleaseConfirmTitle = "Снять холд?",
        ReleaseConfirm = "Блокировка {amount} на карте гостя будет снята.",
        Released = "Холд снят",
        ReleaseFailed = "Холд не снят:",
        Close = "Закрыть",
        SettleBadge = "На карте холд {hold}",
        SettleExceeds = "Сумма {amount} больше холда {hold}",
        SettleCaptured = "Списано с холда {amount}",
        SettleCaptureRefused = "Терминал не списал холд:",
        SettleCaptureUnknown = "Терминал не ответил о списании холда",
        SettleCaptureUnavailable = "Терминал недоступен — холд не списан",
        SettleReleased = "Остаток холда снят",
        SettleReleaseFailed = "Остаток холда не снят:",
    };

    /// <summary>
    /// English set, which is also the fallback for unknown or missing locales.
    /// </summary>
    private static readonly BarPreauthTexts En = new()
    {
        Title = "Card hold for the tab",
        Command = "Card hold",
        Intro = "Put a hold on the guest's card: the amount is blocked and taken when the folio is settled.",
        AmountLabel = "Hold amount",
        AmountHint = "Usually the expected bar tab with a margin.",
        Place = "Place hold",
        Placing = "Placing…",
        TapCard = "Tap the card on {terminal}",
        Checking = "Checking the terminal…",
        PendingFound = "Resuming an unfinished hold…",
        Held = "Hold of {amount} on {card}",
        Declined = "The hold was declined",
        Unknown = "The terminal didn't answer; the hold may be in place. Check again.",
        CheckAgain = "Check again",
        Unsupported = "The terminal can't place holds",
        NoTerminal = "No card terminal",
        NeedFolio = "The ticket has no guest folio",
        SaveFailed = "The hold wasn't saved on the folio:",
        ActiveHold = "Hold {amount} · {card}",
        ActiveHoldHint = "Release it if the guest pays another way.",
        Stale = "The hold is {hours} h old; the bank may drop it",
        Release = "Release hold",
        ReleaseConfirmTitle = "Release the hold?",
        ReleaseConfirm = "The {amount} block on the guest's card will be lifted.",
        Released = "Hold released",
        ReleaseFailed = "The hold wasn't released:",
        Close = "Close",
        SettleBadge = "Card hold {hold}",
        SettleExceeds = "{amount} is over the {hold} hold",
        SettleCaptured = "{amount} taken from the hold",
        SettleCaptureRefused = "The terminal refused to capture the hold:",
        SettleCaptureUnknown = "The terminal didn't answer about the capture",
        SettleCaptureUnavailable = "The terminal is unavailable; the hold wasn't captured",
        SettleReleased = "The rest of the hold was released",
        SettleReleaseFailed = "The rest of the hold wasn't released:",
    };
}
