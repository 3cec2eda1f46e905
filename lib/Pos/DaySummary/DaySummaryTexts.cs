/*
 * Holds two fixed label sets for the "Today" view. ForLocale picks Russian for any locale starting
 * with "ru" in any case and English for everything else, null included. Placeholders such as {n},
 * {t}, {day} and {h} are filled in with Fill.
 */
namespace Garvora.Pos.DaySummary;

/// <summary>Подписи «Сегодня» по языку (ru, иначе en).</summary>
public sealed record DaySummaryTexts(
    string Command, string Title, string Close, string Subtitle, string TabMine, string TabLocation, string Hidden,
    string Loading, string LoadError, string Retry, string Stale, string Empty, string EmptyMine, string Pending,
    string Last, string NotReport, string Refresh, string Checks, string Sales, string AvgCheck, string Refunds,
    string Net, string Tips, string MyTips, string Prepayments, string ByHour, string Peak, string Top, string Qty,
    string ByStaff, string ByStaffMine, string ByStaffHint, string StaffServices, string StaffGoods, string StaffTill)
{
    public static DaySummaryTexts ForLocale(string? locale) =>
        (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    /// <summary>
    /// Replaces every occurrence, and text without the placeholder is returned unchanged. Example:
    /// Fill("{n} receipts", "n", "3") gives "3 receipts".
    /// </summary>
    public static string Fill(string template, string key, string value) => template.Replace("{" + key + "}", value);

    /// <summary>
    /// The arguments are positional and must follow the order of the record's parameters exactly.
    /// </summary>
    private static readonly DaySummaryTexts En = new(
        "Today", "Today", "Close", "{day}, as of {t}", "Mine", "Location", "Amounts are hidden while the shift closes blind.",
        "Loading…", "Receipts did not load.", "Retry", "No connection: this is the till's copy.", "No sales yet today.",
        "You have no sales yet today.", "{n} receipts are still on their way to the cloud.", "Last sale at {t}",
        "This is not a shift report.", "Refresh", "{n} receipts", "Sales", "Average receipt", "Refunds", "net", "Tips",
        "My tips", "Prepayments", "By hour", "Busiest hour: {h}", "Top items", "{n} pcs", "By staff", "My sales",
        "By the cashier on the receipt.", "services", "goods", "till");

    private static readonly DaySummaryTexts Ru = new(
        "Сегодня", "Сегодня", "Закрыть", "{day}, на {t}", "Мои", "Точка", "Суммы скрыты: смена закрывается вслепую.",
        "Загружаю…", "Чеки не загрузились.", "Повторить", "Нет связи: показана копия на кассе.", "Сегодня продаж ещё нет.",
        "У вас сегодня продаж ещё нет.", "Чеков в пути в облако: {n}.", "Последняя продажа в {t}",
        "Это не отчёт смены.", "Обновить", "{n} чеков", "Продажи", "Средний чек", "Возвраты", "итого", "Чаевые",
        "Мои чаевые", "Предоплаты", "По часам", "Пиковый час: {h}", "Топ позиций", "{n} шт.", "По сотрудникам", "Мои продажи",
        "По кассиру в чеке.", "услуги", "товары", "касса");
}
