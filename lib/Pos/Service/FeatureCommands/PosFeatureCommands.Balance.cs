/*
 * Defines the result of a gift card balance check and the localized texts of its window.
 * WithGiftCard adds these texts to a text set that has already been built for the locale.
 */
namespace Garvora.Pos.Service.FeatureCommands;

public static partial class PosFeatureCommands
{
    /// <summary>Итог проверки баланса карты: остаток (последние цифры, копейки) или отказ с текстом.</summary>
    public abstract record BalanceOutcome
    {
        /// <summary>
        /// Last4 is what GcBalanceOf shows in place of {last4}; BalanceMinor is the balance in
        /// kopecks.
        /// </summary>
        public sealed record Ok(string Last4, long BalanceMinor) : BalanceOutcome;
        /// <summary>
        /// Text is the refusal shown instead of a balance.
        /// </summary>
        public sealed record No(string Text) : BalanceOutcome;
    }
}

/// <summary>Тексты окна баланса подарочной карты.</summary>
public sealed partial record PosFeatureCommandsTexts
{
    public string GcNumber { get; init; } = "";
    public string GcCheck { get; init; } = "";
    public string GcReadOnly { get; init; } = "";
    /// <summary>«{last4}».</summary>
    public string GcBalanceOf { get; init; } = "";
    public string GcDown { get; init; } = "";
    public string GcUnknown { get; init; } = "";
    public string GcNotFound { get; init; } = "";

    /// <summary>
    /// Replaces every exact, case-sensitive "{name}": Fill("Card ••{last4}", "last4", "1234") gives
    /// "Card ••1234". A template without the placeholder comes back unchanged.
    /// </summary>
    public static string Fill(string template, string name, string value) => template.Replace("{" + name + "}", value, StringComparison.Ordinal);

    /// <summary>
    /// A locale starting with "en", in any case, gets English; null or any other locale gets
    /// Russian.
    /// </summary>
    private static PosFeatureCommandsTexts WithGiftCard(string? locale, PosFeatureCommandsTexts t) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true
            ? t with
            {
                GcNumber = "Card number", GcCheck = "Check", GcReadOnly = "Only shows the balance: nothing is charged.",
                GcBalanceOf = "Card ••{last4}", GcDown = "The gift card server isn't answering. Try again.",
                GcUnknown = "Couldn't check the card.", GcNotFound = "Card not found.",
            }
            : t with
            {
                GcNumber = "Номер карты", GcCheck = "Проверить", GcReadOnly = "Только просмотр остатка: ничего не списывается.",
                GcBalanceOf = "Карта ••{last4}", GcDown = "Сервер подарочных карт не отвечает. Повторите.",
                GcUnknown = "Не удалось проверить карту.", GcNotFound = "Карта не найдена.",
            };
}
