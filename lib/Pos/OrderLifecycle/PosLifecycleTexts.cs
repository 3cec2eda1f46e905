/*
 * Holds the strings for whole-order actions: cancel, close without payment, reopen and the risk
 * history. Unlike the kitchen texts, ForLocale builds a new instance on every call, choosing
 * English for any locale that starts with "en" in any case and Russian otherwise, including null.
 * Fill substitutes the {name} placeholders.
 */
namespace Garvora.Pos.OrderLifecycle;

/// <summary>Тексты действий с заказом целиком (русский; английский для "en"). Подстановки — {имя}.</summary>
public sealed record PosLifecycleTexts
{
    public string CancelOrder { get; init; } = "";
    public string CancelConfirm { get; init; } = "";
    public string Cancelled { get; init; } = "";
    public string ReasonLabel { get; init; } = "";
    /// <summary>
    /// Both translations name the same minimum of 3 characters that
    /// PosOrderLifecycle.NormalizeReason enforces, so the wording has to change if that limit
    /// changes.
    /// </summary>
    public string ReasonRequired { get; init; } = "";
    /// <summary>
    /// PosOrderLifecycle.CancelReasonChips returns this list as is. It defaults to empty, so an
    /// instance built without it offers no ready-made reasons.
    /// </summary>
    public IReadOnlyList<string> ReasonChips { get; init; } = [];
    public string Back { get; init; } = "";
    public string CompleteNoPayment { get; init; } = "";
    public string Completed { get; init; } = "";
    public string Reopen { get; init; } = "";
    public string ReopenPick { get; init; } = "";
    public string ReopenNone { get; init; } = "";
    public string Reopened { get; init; } = "";
    public string ReopenPaidBlocked { get; init; } = "";
    /// <summary>{amount}</summary>
    public string ReopenPaidNote { get; init; } = "";
    public string NeedsNetwork { get; init; } = "";
    public string SaveError { get; init; } = "";
    public string RiskHistory { get; init; } = "";
    public string Track { get; init; } = "";

    /// <summary>
    /// Replaces every occurrence of the placeholder using ordinal comparison. For example,
    /// Fill("Already paid: {amount}", "amount", "12.50") gives "Already paid: 12.50". A template
    /// without the placeholder comes back unchanged.
    /// </summary>
    public static string Fill(string template, string name, string value) =>
        template.Replace("{" + name + "}", value, StringComparison.Ordinal);

    /// <summary>
    /// A null locale makes the null-conditional call yield null, which is not equal to true, so the
    /// Russian branch is chosen.
    /// </summary>
    public static PosLifecycleTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true
            ? new()
            {
                CancelOrder = "Cancel the order", CancelConfirm = "Cancel the order", Cancelled = "The order is cancelled",
                ReasonLabel = "Reason", ReasonRequired = "Give a reason (at least 3 characters)",
                ReasonChips = ["Guest left", "Ordered by mistake", "Duplicate order", "Kitchen cannot make it"],
                Back = "Back", CompleteNoPayment = "Close without payment", Completed = "The order is closed without payment",
                Reopen = "Reopen an order", ReopenPick = "Pick a closed order", ReopenNone = "No closed orders to reopen",
                Reopened = "The order is open again", ReopenPaidBlocked = "A paid order cannot be reopened here",
                ReopenPaidNote = "Already paid: {amount}", NeedsNetwork = "This needs the network", SaveError = "Not saved. Try again.",
                RiskHistory = "Risk history", Track = "Track the order",
            }
            : new()
            {
                CancelOrder = "Отменить заказ", CancelConfirm = "Отменить заказ", Cancelled = "Заказ отменён",
                ReasonLabel = "Причина", ReasonRequired = "Укажите причину (не короче 3 знаков)",
                ReasonChips = ["Гость ушёл", "Заказ по ошибке", "Дубль заказа", "Кухня не может приготовить"],
                Back = "Назад", CompleteNoPayment = "Закрыть без оплаты", Completed = "Заказ закрыт без оплаты",
                Reopen = "Открыть заказ снова", ReopenPick = "Выберите закрытый заказ", ReopenNone = "Нет закрытых заказов",
                Reopened = "Заказ снова открыт", ReopenPaidBlocked = "Оплаченный заказ здесь не открыть",
                ReopenPaidNote = "Уже оплачено: {amount}", NeedsNetwork = "Нужна сеть", SaveError = "Не сохранено. Повторите.",
                RiskHistory = "Журнал рисков", Track = "Отследить заказ",
            };
}
