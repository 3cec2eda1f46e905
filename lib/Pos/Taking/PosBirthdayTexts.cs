/*
 * Holds the cashier-screen strings for the birthday gift, one Russian and one English set, and
 * fills their {key} placeholders. PosBirthdayGift reads them through BlockText, RefusalText,
 * GiftText, WhenText and ChipLabel, and ForLocale picks which set.
 */
using System.Globalization;

namespace Garvora.Pos.Taking;

/// <summary>Тексты подарка на день рождения на языке кассы (русский; английский для "en").</summary>
public sealed record PosBirthdayTexts
{
    /// <summary>
    /// Chip captions for the Loading, Retry, Available, Applied and Used kinds, read by ChipLabel;
    /// ChipAvailable takes {gift}.
    /// </summary>
    public string ChipLoading { get; init; } = "";
    public string ChipRetry { get; init; } = "";
    public string ChipAvailable { get; init; } = "";
    public string ChipApplied { get; init; } = "";
    public string ChipUsed { get; init; } = "";
    /// <summary>
    /// GiftItem takes {item} and GiftPct takes {pct}. GiftText fills one of them, and its result
    /// becomes the {gift} in ChipAvailable.
    /// </summary>
    public string GiftItem { get; init; } = "";
    public string GiftPct { get; init; } = "";
    /// <summary>
    /// WhenAhead and WhenPast take {n}, which WhenText always passes as a positive day count.
    /// </summary>
    public string WhenToday { get; init; } = "";
    public string WhenAhead { get; init; } = "";
    public string WhenPast { get; init; } = "";
    public string ConfirmTitle { get; init; } = "";
    /// <summary>
    /// ConfirmBody takes {gift} and {when}, matching the outputs of GiftText and WhenText.
    /// </summary>
    public string ConfirmBody { get; init; } = "";
    public string ConfirmOk { get; init; } = "";
    public string DiscountReason { get; init; } = "";
    public string Applied { get; init; } = "";
    public string AlreadyGiven { get; init; } = "";
    /// <summary>
    /// Failed is also RefusalText's fallback for refusal codes that have no text of their own.
    /// </summary>
    public string Failed { get; init; } = "";
    public string RemoveTitle { get; init; } = "";
    public string RemoveBody { get; init; } = "";
    public string RemoveOk { get; init; } = "";
    public string Removed { get; init; } = "";
    public string UsedTitle { get; init; } = "";
    /// <summary>
    /// UsedBody takes {date} and {who}; UsedBodyNoWho carries only {date}.
    /// </summary>
    public string UsedBody { get; init; } = "";
    public string UsedBodyNoWho { get; init; } = "";
    public string UsedRelease { get; init; } = "";
    public string UsedReleaseBody { get; init; } = "";
    /// <summary>
    /// The block texts map one to one onto the BirthdayGiftBlock values through BlockText.
    /// </summary>
    public string BlockClosed { get; init; } = "";
    public string BlockNoCustomer { get; init; } = "";
    public string BlockDiscount { get; init; } = "";
    public string BlockCoupon { get; init; } = "";
    public string BlockLoyalty { get; init; } = "";
    /// <summary>
    /// RefusalNoItem and RefusalDiscounted take {item}; RefusalEmpty has no placeholder.
    /// </summary>
    public string RefusalNoItem { get; init; } = "";
    public string RefusalDiscounted { get; init; } = "";
    public string RefusalEmpty { get; init; } = "";

    /// <summary>Подставляет значения {ключ}.</summary>
    public static string Fill(string template, params (string Key, object Value)[] values)
    {
        // Each pair replaces every occurrence of its key, with the value converted in the current
        // culture. A key absent from the template changes nothing, and a placeholder with no pair
        // stays as written: Fill("через {n} дн.", ("n", 3)) gives "через 3 дн.".
        foreach (var (k, v) in values) template = template.Replace("{" + k + "}", Convert.ToString(v, CultureInfo.CurrentCulture));
        return template;
    }

    /// <summary>
    /// Only locales beginning with "en", in any case, get English; null and all others get Russian.
    /// PosBillAutoSaveTexts.For differs: it falls back to English.
    /// </summary>
    public static PosBirthdayTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    /// <summary>
    /// Each set is built once and shared. Its properties are init-only, so no caller can change a
    /// shared set in place.
    /// </summary>
    private static readonly PosBirthdayTexts Ru = new()
    {
        ChipLoading = "День рождения…",
        ChipRetry = "День рождения: повторить",
        ChipAvailable = "Подарок: {gift}",
        ChipApplied = "Подарок в чеке",
        ChipUsed = "Подарок уже получен",
        GiftItem = "{item} в подарок",
        GiftPct = "скидка {pct} %",
        WhenToday = "день рождения сегодня",
        WhenAhead = "день рождения через {n} дн.",
        WhenPast = "день рождения был {n} дн. назад",
        ConfirmTitle = "Подарок на день рождения",
        ConfirmBody = "Дать подарок: {gift}? ({when})",
        ConfirmOk = "Дать подарок",
        DiscountReason = "Подарок на день рождения",
        Applied = "Подарок добавлен в чек",
        AlreadyGiven = "Подарок в этом году уже получен",
        Failed = "Не удалось — попробуйте ещё раз",
        RemoveTitle = "Убрать подарок",
        RemoveBody = "Убрать подарок из чека? Его можно будет дать снова.",
        RemoveOk = "Убрать",
        Removed = "Подарок убран",
        UsedTitle = "Подарок уже получен",
        UsedBody = "Подарок получен {date}, выдал(а) {who}.",
        UsedBodyNoWho = "Подарок получен {date}.",
        UsedRelease = "Вернуть подарок",
        UsedReleaseBody = "Как владелец вы можете вернуть подарок, чтобы дать его снова.",
        BlockClosed = "Чек закрыт — подарок не добавить",
        BlockNoCustomer = "Сначала привяжите гостя",
        BlockDiscount = "На чеке уже есть скидка",
        BlockCoupon = "На чеке купон — подарок с ним не суммируется",
        BlockLoyalty = "В чеке уже есть подарок программы лояльности",
        RefusalNoItem = "Добавьте в чек {item}",
        RefusalDiscounted = "На {item} уже скидка",
        RefusalEmpty = "Сначала добавьте позиции",
    };

    /// <summary>
    /// Must keep the same placeholder keys as the Russian set, because the fill calls name keys,
    /// not languages.
    /// </summary>
    private static readonly PosBirthdayTexts En = new()
    {
        ChipLoading = "Birthday…",
        ChipRetry = "Birthday: retry",
        ChipAvailable = "Gift: {gift}",
        ChipApplied = "Gift on the ticket",
        ChipUsed = "Gift already received",
        GiftItem = "{item} as a gift",
        GiftPct = "{pct} % off",
        WhenToday = "birthday today",
        WhenAhead = "birthday in {n} days",
        WhenPast = "birthday {n} days ago",
        ConfirmTitle = "Birthday gift",
        ConfirmBody = "Give the gift: {gift}? ({when})",
        ConfirmOk = "Give gift",
        DiscountReason = "Birthday gift",
        Applied = "Gift added to the ticket",
        AlreadyGiven = "The gift was already received this year",
        Failed = "Failed — try again",
        RemoveTitle = "Remove gift",
        RemoveBody = "Remove the gift from the ticket? It can be given again.",
        RemoveOk = "Remove",
        Removed = "Gift removed",
        UsedTitle = "Gift already received",
        UsedBody = "Gift received on {date}, given by {who}.",
        UsedBodyNoWho = "Gift received on {date}.",
        UsedRelease = "Give it back",
        UsedReleaseBody = "As the owner you can release the gift so it can be given again.",
        BlockClosed = "The ticket is closed — no gift",
        BlockNoCustomer = "Attach the guest first",
        BlockDiscount = "The ticket already has a discount",
        BlockCoupon = "A coupon is on the ticket — the gift doesn't combine",
        BlockLoyalty = "A loyalty gift is already on the ticket",
        RefusalNoItem = "Add {item} to the ticket",
        RefusalDiscounted = "{item} already has a discount",
        RefusalEmpty = "Add items first",
    };
}
