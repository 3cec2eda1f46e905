using Garvora.Pos.Catalog;

namespace Garvora.Pos.Service.FeatureCommands;

/// <summary>
/// Функции дока: остаток подарочной карты, скидка строки, промокод, чаевые, фискальные операции и долги, язык
/// пречека. Подписи и подсказки «почему сейчас нельзя» — из фактов экрана.
/// </summary>
public static class PosFeatureCommands
{
    /// <summary>Итог проверки остатка карты: остаток (последние цифры номера и сумма в копейках) или отказ.</summary>
    public abstract record BalanceOutcome
    {
        public sealed record Ok(string Last4, long BalanceMinor) : BalanceOutcome;
        public sealed record No(string Text) : BalanceOutcome;
    }

    /// <summary>Подпись команды; <paramref name="lineHasDiscount"/> — у выбранной строки уже есть скидка.</summary>
    public static string? Label(string id, PosFeatureCommandsTexts t, bool lineHasDiscount) => id switch
    {
        "giftCardBalance" => "🎁 " + t.GiftCardBalance,
        "lineDiscount" => "％ " + (lineHasDiscount ? t.LineDiscountRemove : t.LineDiscount),
        "promoCode" => "🏷️ " + t.PromoCode,
        "tipsDeclare" => "💰 " + t.TipsDeclare,
        "fiscalOps" => "🧾 " + t.FiscalOps,
        "fiscalDebts" => "⚠️ " + t.FiscalDebts,
        "precheckLang" => "🌐 " + t.PrecheckLang,
        _ => null,
    };

    /// <summary>Почему команда сейчас не сработает; null — сработает или команда чужая.</summary>
    public static string? Hint(string id, PosCommandContext c, PosFeatureCommandsTexts t) => id switch
    {
        "lineDiscount" when !c.Is("feature.discounts") => t.DiscountsOff,
        "lineDiscount" when !c.Is("feature.lineDiscount.add") && !c.Is("feature.lineDiscount.remove") => t.PickLine,
        "promoCode" when c.Is("feature.coupon") => t.CouponOn,
        "fiscalOps" when !c.Is("feature.ru") => t.FiscalOnlyRu,
        "fiscalDebts" when !c.Is("feature.ru") => t.FiscalOnlyRu,
        "fiscalDebts" when c.Count("feature.fiscalDebts") == 0 => t.FiscalDebtsNone,
        "precheckLang" when !c.Is("feature.guestLangs") => t.NoGuestLangs,
        _ => null,
    };
}
