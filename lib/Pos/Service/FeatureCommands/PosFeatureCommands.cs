/*
 * Builds the labels and blocking hints of the receipt feature commands, and their texts for a
 * locale. Label prefixes each known command id with an icon and gives null for an unknown id. Hint
 * reads feature.* facts from the command context and returns why a command would do nothing now,
 * or null when it can act. ForLocale builds the base texts first and then adds the gift card
 * texts.
 */
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Service.FeatureCommands;

/// <summary>
/// Команды возможностей чека: баланс подарочной карты, скидка строки, промокод, чаевые, операции ККТ и их долги,
/// язык пречека. Подсказка объясняет, почему команда сейчас ничего не сделает (по фактам контекста feature.*).
/// </summary>
public static partial class PosFeatureCommands
{
    /// <summary>Подпись команды; чужая команда — null. У скидки строки — «убрать», если скидка уже есть.</summary>
    public static string? Label(string id, PosFeatureCommandsTexts t, bool lineHasDiscount) => id switch
    {
        "giftCardBalance" => "🎁 " + t.GiftCardBalance,
        "lineDiscount" => "% " + (lineHasDiscount ? t.LineDiscountRemove : t.LineDiscount),
        "promoCode" => "🏷 " + t.PromoCode,
        "tipsDeclare" => "💰 " + t.TipsDeclare,
        "fiscalOps" => "🧾 " + t.FiscalOps,
        "fiscalDebts" => "⚠ " + t.FiscalDebts,
        "precheckLang" => "🌐 " + t.PrecheckLang,
        _ => null,
    };

    /// <summary>
    /// Arms are tried in order and the first match wins. With discounts off, lineDiscount says
    /// DiscountsOff even when no line is picked. Outside Russia, fiscalDebts says RuOnly before its
    /// debt count is checked. The when clause covers both fiscalOps and fiscalDebts.
    /// giftCardBalance, promoCode and tipsDeclare never get a hint.
    /// </summary>
    public static string? Hint(string id, PosCommandContext c, PosFeatureCommandsTexts t) => id switch
    {
        "lineDiscount" when !c.Is("feature.discounts") => t.DiscountsOff,
        "lineDiscount" when !c.Is("feature.lineDiscount.add") && !c.Is("feature.lineDiscount.remove") => t.PickLine,
        "fiscalOps" or "fiscalDebts" when !c.Is("feature.ru") => t.RuOnly,
        "fiscalDebts" when c.Count("feature.fiscalDebts") == 0 => t.FiscalDebtsNone,
        "precheckLang" when !c.Is("feature.guestLangs") => t.NoGuestLangs,
        _ => null,
    };
}

/// <summary>Тексты команд возможностей чека (русский; английский для "en").</summary>
public sealed partial record PosFeatureCommandsTexts
{
    public string GiftCardBalance { get; init; } = "";
    public string LineDiscount { get; init; } = "";
    public string LineDiscountRemove { get; init; } = "";
    public string PromoCode { get; init; } = "";
    public string TipsDeclare { get; init; } = "";
    public string FiscalOps { get; init; } = "";
    public string FiscalDebts { get; init; } = "";
    /// <summary>
    /// Hint for fiscalDebts when feature.fiscalDebts counts zero.
    /// </summary>
    public string FiscalDebtsNone { get; init; } = "";
    public string PrecheckLang { get; init; } = "";
    /// <summary>
    /// Hint for lineDiscount when the context allows neither adding nor removing a line discount.
    /// </summary>
    public string PickLine { get; init; } = "";
    public string DiscountsOff { get; init; } = "";
    public string RuOnly { get; init; } = "";
    public string NoGuestLangs { get; init; } = "";
    public string Close { get; init; } = "";

    /// <summary>
    /// Both steps test the same "en" prefix, so the base texts and the gift card texts are always
    /// in one language.
    /// </summary>
    public static PosFeatureCommandsTexts ForLocale(string? locale) => WithGiftCard(locale, Base(locale));

    private static PosFeatureCommandsTexts Base(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true
            ? new()
            {
                GiftCardBalance = "Gift card balance", LineDiscount = "Line discount", LineDiscountRemove = "Remove line discount",
                PromoCode = "Promo code", TipsDeclare = "Declare tips", FiscalOps = "Fiscal register", FiscalDebts = "Unfiscalised sales",
                FiscalDebtsNone = "All sales are fiscalised", PrecheckLang = "Pre-check language", PickLine = "Pick a line first",
                DiscountsOff = "Discounts are off on this screen", RuOnly = "Only for locations in Russia",
                NoGuestLangs = "The location has no guest languages",
                Close = "Close",
            }
            : new()
            {
                GiftCardBalance = "Баланс подарочной карты", LineDiscount = "Скидка на строку", LineDiscountRemove = "Убрать скидку строки",
                PromoCode = "Промокод", TipsDeclare = "Заявить чаевые", FiscalOps = "Кассовый аппарат", FiscalDebts = "Непробитые продажи",
                FiscalDebtsNone = "Все продажи пробиты", PrecheckLang = "Язык пречека", PickLine = "Сначала выберите строку",
                DiscountsOff = "Скидки на этом экране выключены", RuOnly = "Только для точек в России",
                NoGuestLangs = "У точки нет языков гостя",
                Close = "Закрыть",
            };
}
