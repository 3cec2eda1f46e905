/*
 * Gives the split-payment (cash plus card) labels as one of two cached positional sets, so
 * constructor argument order decides which text lands in which property.
 */
namespace Garvora.Pos.Taking;

/// <summary>Тексты раздельной оплаты (наличные + карта) по языку интерфейса; английский, когда язык не русский.</summary>
public sealed record PosMixedTexts(string SplitPayment, string SplitHint, string SplitCash, string SplitCard, string SplitBalanced,
    string SplitOver, string SplitRemaining, string SplitConfirm)
{
    /// <summary>
    /// Only a "ru" prefix picks Russian; null, empty or "de" get English, the reverse of the
    /// delivery texts' fallback.
    /// </summary>
    public static PosMixedTexts ForLocale(string? locale) => (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    private static readonly PosMixedTexts Ru = new("Раздельная оплата", "Часть наличными, остаток картой.", "Наличными",
        "Картой", "Сумма сошлась", "Больше суммы", "Осталось", "Оплатить");

    private static readonly PosMixedTexts En = new("Split payment", "Part in cash, the rest by card.", "Cash", "Card",
        "Amounts match", "Over the total", "Remaining", "Pay");
}
