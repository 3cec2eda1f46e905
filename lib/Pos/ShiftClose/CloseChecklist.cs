/*
 * Turns counts of unfinished work into checklist items with localized labels, and maps each kind
 * to a fixed lowercase wire name. It also decides whether a cash discrepancy needs its own
 * confirmation and reads whether the fiscal register's shift is open. Items drops empty kinds.
 * Label picks a template by kind from a CloseChecklistTexts record, which ForLocale chooses, and
 * fills {n} through Fill. The discrepancy body carries {counted}, {expected}, {kind}, {diff} and
 * {tolerance}, which Fill can substitute in one pass.
 */
using System.Text.Json.Nodes;

namespace Garvora.Pos.ShiftClose;

/// <summary>Что ещё не закончено перед закрытием смены.</summary>
public enum CloseChecklistKind { OpenBills, HeldCarts, SyncWaiting, SyncFailed, ReceiptTransitions, PendingRefunds }

/// <summary>Счётчики незаконченного: открытые счета, отложенные корзины, продажи в очереди и с ошибкой отправки,
/// чеки ККТ и корректировки оплат в ожидании, возвраты в ожидании.</summary>
public sealed record CloseChecklistInput(int OpenBills, int HeldCarts, int SyncWaiting, int SyncFailed, int ReceiptTransitions, int PendingRefunds);

/// <summary>
/// Produced by Items only with a positive Count.
/// </summary>
public sealed record CloseChecklistItem(CloseChecklistKind Kind, int Count);

/// <summary>
/// Чек-лист закрытия смены: предупреждение, не запрет. Крупное расхождение (больше допуска точки) подтверждается
/// отдельно; слепое закрытие расхождения не показывает.
/// </summary>
public static class CloseChecklist
{
    /// <summary>
    /// Keeps the fixed order OpenBills through PendingRefunds and drops kinds whose count is zero
    /// or negative: counts (2, 0, 0, 1, 0, 0) give two items, OpenBills 2 and SyncFailed 1, and all
    /// zeros give an empty list.
    /// </summary>
    public static IReadOnlyList<CloseChecklistItem> Items(CloseChecklistInput input) =>
        new (CloseChecklistKind Kind, int Count)[]
        {
            (CloseChecklistKind.OpenBills, input.OpenBills),
            (CloseChecklistKind.HeldCarts, input.HeldCarts),
            (CloseChecklistKind.SyncWaiting, input.SyncWaiting),
            (CloseChecklistKind.SyncFailed, input.SyncFailed),
            (CloseChecklistKind.ReceiptTransitions, input.ReceiptTransitions),
            (CloseChecklistKind.PendingRefunds, input.PendingRefunds),
        }.Where(x => x.Count > 0).Select(x => new CloseChecklistItem(x.Kind, x.Count)).ToList();

    /// <summary>
    /// Any kind without its own arm, PendingRefunds included, falls to the refunds template. The
    /// count is formatted with the invariant culture, so {n} becomes digits with no group
    /// separators in either language.
    /// </summary>
    public static string Label(CloseChecklistItem item, CloseChecklistTexts t) => CloseChecklistTexts.Fill(item.Kind switch
    {
        CloseChecklistKind.OpenBills => t.OpenBills,
        CloseChecklistKind.HeldCarts => t.HeldCarts,
        CloseChecklistKind.SyncWaiting => t.SyncWaiting,
        CloseChecklistKind.SyncFailed => t.SyncFailed,
        CloseChecklistKind.ReceiptTransitions => t.ReceiptTransitions,
        _ => t.PendingRefunds,
    }, [("n", item.Count.ToString(System.Globalization.CultureInfo.InvariantCulture))]);

    /// <summary>
    /// Like Label, any unlisted kind maps to "pending-refunds", so adding a kind needs an arm here
    /// and in Label.
    /// </summary>
    public static string Wire(CloseChecklistKind kind) => kind switch
    {
        CloseChecklistKind.OpenBills => "open-bills",
        CloseChecklistKind.HeldCarts => "held-carts",
        CloseChecklistKind.SyncWaiting => "sync-waiting",
        CloseChecklistKind.SyncFailed => "sync-failed",
        CloseChecklistKind.ReceiptTransitions => "receipt-transitions",
        _ => "pending-refunds",
    };

    /// <summary>Номер счёта для чипа; без номера — хвост id.</summary>
    public static string BillLabel(string orderId, string? number) =>
        !string.IsNullOrEmpty(number) ? number : orderId.Length > 6 ? orderId[^6..] : orderId;

    /// <summary>Нужно ли подтверждать крупное расхождение: допуск задан, закрытие не слепое, разница больше допуска.</summary>
    public static bool ConfirmDiff(double counted, double expected, double? tolerance, bool blind) =>
        !blind && tolerance is { } tol && Math.Abs(Math.Round(counted - expected, 2)) > tol;

    /// <summary>Открыта ли смена на ККТ по её статусу.</summary>
    public static bool KktShiftOpen(JsonNode? status) => (string?)status?["shift"] == "open";
}

/// <summary>Подписи чек-листа и подтверждений закрытия по языку (ru, иначе en).</summary>
public sealed record CloseChecklistTexts(
    string Title, string Hint, string Open,
    string OpenBills, string HeldCarts, string SyncWaiting, string SyncFailed, string ReceiptTransitions, string PendingRefunds,
    string DiffTitle, string DiffBody, string DiffOk, string DiffBack, string ZKkt, string ZKktHint)
{
    /// <summary>
    /// Any locale beginning with "ru" in any letter case, such as "ru-RU", gives Russian; null,
    /// empty and all other locales give English.
    /// </summary>
    public static CloseChecklistTexts ForLocale(string? locale) =>
        (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    /// <summary>
    /// Replaces each "{key}" in the order the pairs are given. A key absent from the template
    /// changes nothing, and a placeholder with no pair stays in the text as written.
    /// </summary>
    public static string Fill(string template, IEnumerable<(string Key, string Value)> values) =>
        values.Aggregate(template, (s, kv) => s.Replace("{" + kv.Key + "}", kv.Value));

    /// <summary>
    /// Arguments are positional in the record's parameter order: three header texts, six checklist
    /// lines with {n}, four discrepancy-dialog texts, then two Z-report texts.
    /// </summary>
    private static readonly CloseChecklistTexts En = new(
        "Before closing the shift", "You can still close; these stay as they are.", "Open",
        "Open bills: {n}", "Held carts: {n}", "Sales waiting to send: {n}", "Sales that failed to send: {n}",
        "Fiscal receipts or payment fixes waiting: {n}", "Refunds waiting: {n}",
        "Large discrepancy", "Counted {counted}, expected {expected}: {kind} {diff}, more than the allowed {tolerance}.",
        "Close anyway", "Recount", "Z report on the fiscal register", "The fiscal register still has its shift open.");

    /// <summary>
    /// Same positional order as the English set; a parameter added to the record must be added to
    /// both.
    /// </summary>
    private static readonly CloseChecklistTexts Ru = new(
        "Перед закрытием смены", "Закрыть можно и так: это останется как есть.", "Открыть",
        "Открытые счета: {n}", "Отложенные корзины: {n}", "Продажи ждут отправки: {n}", "Продажи не отправились: {n}",
        "Ждут чеки ККТ или исправления оплат: {n}", "Ждут возвраты: {n}",
        "Крупное расхождение", "Подсчитано {counted}, ожидалось {expected}: {kind} {diff}, больше допустимых {tolerance}.",
        "Всё равно закрыть", "Пересчитать", "Z-отчёт на ККТ", "На ККТ смена ещё открыта.");
}
