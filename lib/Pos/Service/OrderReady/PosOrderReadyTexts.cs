/*
 * Gives the till the wording of the order call in two fixed, shared instances, Russian and
 * English, and ForLocale picks one from the till's locale. Texts that carry an order number hold
 * the placeholder {n}, which Fill replaces. For example, Fill(texts.Speak, "n", "42") with the
 * English texts gives "Order number 42 is ready". Every property starts as an empty string, so an
 * instance built without a value holds "" and never null.
 */
namespace Garvora.Pos.Service.OrderReady;

/// <summary>Тексты вызова заказа на языке кассы (русский; английский для "en").</summary>
public sealed record PosOrderReadyTexts
{
    /// <summary>
    /// The "" defaults keep every text non-null, and Ru and En below set all 33 properties.
    /// </summary>
    public string Cmd { get; init; } = "";
    public string CmdHint { get; init; } = "";
    public string Title { get; init; } = "";
    public string Close { get; init; } = "";
    public string NumberLabel { get; init; } = "";
    public string BoardLoading { get; init; } = "";
    public string BoardUnavailable { get; init; } = "";
    public string BoardEmpty { get; init; } = "";
    public string ReadyTitle { get; init; } = "";
    public string PreparingTitle { get; init; } = "";
    public string QueueCalled { get; init; } = "";
    public string QueueCanceled { get; init; } = "";
    /// <summary>
    /// Fill turns "{n}" here into the order number, so "17" gives "Order 17". The same {n} key
    /// appears in ReadyFailed, ReadyToast, CalledToast, Speak and Led.
    /// </summary>
    public string QueueOrder { get; init; } = "";
    public string QueueOrderMissing { get; init; } = "";
    public string QueueWrongStore { get; init; } = "";
    public string Diagnostics { get; init; } = "";
    public string Loading { get; init; } = "";
    public string BoardOff { get; init; } = "";
    public string BoardOffLink { get; init; } = "";
    public string Call { get; init; } = "";
    public string BoardHint { get; init; } = "";
    public string Empty { get; init; } = "";
    public string GroupReady { get; init; } = "";
    public string GroupPreparing { get; init; } = "";
    public string CallAgain { get; init; } = "";
    public string ReadyAndCall { get; init; } = "";
    public string ReadyFailed { get; init; } = "";
    public string ReadyToast { get; init; } = "";
    public string Offline { get; init; } = "";
    public string BadNumber { get; init; } = "";
    public string CalledToast { get; init; } = "";
    public string Speak { get; init; } = "";
    /// <summary>
    /// This is the upper-case form of the call in both languages: Fill with "5" for "n" gives
    /// "ORDER 5".
    /// </summary>
    public string Led { get; init; } = "";

    /// <summary>
    /// string.Replace with a string argument matches ordinally and replaces every occurrence, so
    /// the key "n" turns each "{n}" into the value. A template without that placeholder comes back
    /// unchanged.
    /// </summary>
    public static string Fill(string template, string key, string value) => template.Replace("{" + key + "}", value);

    /// <summary>
    /// Only locales beginning with "en" in any case, such as "en", "EN-GB" or "en_US", get English.
    /// Null, empty and every other locale, for example "de", fall back to Russian.
    /// </summary>
    public static PosOrderReadyTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    /// <summary>
    /// This is a shared static instance with init-only properties, so every caller receives the
    /// same object and cannot change its texts.
    /// </summary>
    private static readonly PosOrderReadyTexts Ru = new()
    {
        Cmd = "Вызвать заказ",
        CmdHint = "Номер готового заказа на табло и голосом",
        Title = "📣 Вызов заказа",
        Close = "Закрыть",
        NumberLabel = "Номер заказа",
        BoardLoading = "Загружаем табло…",
        BoardUnavailable = "Табло недоступно",
        BoardEmpty = "Готовых заказов нет",
        ReadyTitle = "Готовы",
        PreparingTitle = "Готовятся",
        QueueCalled = "Вызван",
        QueueCanceled = "Вызов отменён",
        QueueOrder = "Заказ {n}",
        QueueOrderMissing = "Выберите заказ",
        QueueWrongStore = "Этот заказ с другой витрины",
        Diagnostics = "Вызов заказа",
        Loading = "Загрузка…",
        BoardOff = "Табло очереди не настроено",
        BoardOffLink = "Настроить табло",
        Call = "Вызвать",
        BoardHint = "Номер появится на табло очереди",
        Empty = "Нет заказов для вызова",
        GroupReady = "Готовы",
        GroupPreparing = "Готовятся",
        CallAgain = "Вызвать ещё раз",
        ReadyAndCall = "Готов и вызвать",
        ReadyFailed = "Не удалось отметить заказ {n} готовым",
        ReadyToast = "Заказ {n} готов и вызван",
        Offline = "Нет связи — номер не вызван",
        BadNumber = "Введите номер заказа",
        CalledToast = "Заказ {n} вызван",
        Speak = "Заказ номер {n} готов",
        Led = "ЗАКАЗ {n}",
    };

    /// <summary>
    /// It must keep {n} in the same properties as Ru, because callers fill both languages the same
    /// way, with Fill and the key "n".
    /// </summary>
    private static readonly PosOrderReadyTexts En = new()
    {
        Cmd = "Call order",
        CmdHint = "Ready order number on the queue board and by voice",
        Title = "📣 Call order",
        Close = "Close",
        NumberLabel = "Order number",
        BoardLoading = "Loading the board…",
        BoardUnavailable = "Board unavailable",
        BoardEmpty = "No ready orders",
        ReadyTitle = "Ready",
        PreparingTitle = "Preparing",
        QueueCalled = "Called",
        QueueCanceled = "Call cancelled",
        QueueOrder = "Order {n}",
        QueueOrderMissing = "Pick an order",
        QueueWrongStore = "This order is from another storefront",
        Diagnostics = "Order call",
        Loading = "Loading…",
        BoardOff = "The queue board is not set up",
        BoardOffLink = "Set up the board",
        Call = "Call",
        BoardHint = "The number appears on the queue board",
        Empty = "No orders to call",
        GroupReady = "Ready",
        GroupPreparing = "Preparing",
        CallAgain = "Call again",
        ReadyAndCall = "Ready and call",
        ReadyFailed = "Could not mark order {n} ready",
        ReadyToast = "Order {n} ready and called",
        Offline = "No connection — number not called",
        BadNumber = "Enter an order number",
        CalledToast = "Order {n} called",
        Speak = "Order number {n} is ready",
        Led = "ORDER {n}",
    };
}
