/*
 * Holds English and Russian texts for the shift-tasks screen, chosen by locale, and fills
 * placeholders one key at a time.
 */
namespace Garvora.Pos.ShiftTasks;

/// <summary>Подписи «Задач смены» по языку (ru, иначе en).</summary>
public sealed record PosShiftTasksTexts(
    string Chip, string Title, string Hint, string Stale, string Offline, string NoAccess, string LoadFailed,
    string Rejected, string Retry, string Loading, string Empty, string OpenSite, string OpenSiteFailed, string Close,
    string MarkDone, string Reopen, string Overdue, string Due, string High, string Doing, string Blocked,
    string NeedsMore, string DoneBy)
{
    /// <summary>
    /// Null or any locale not starting with "ru", in any letter case, gets English.
    /// </summary>
    public static PosShiftTasksTexts ForLocale(string? locale) =>
        (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    /// <summary>
    /// Replaces every occurrence of one "{key}"; texts with two placeholders, such as "{name} at
    /// {time}", need one call per key.
    /// </summary>
    public static string Fill(string template, string key, string value) => template.Replace("{" + key + "}", value);

    /// <summary>
    /// Positional in the record's order. Close and MarkDone are both "Done" in English but differ
    /// in Russian, and {code}, {url}, {date}, {name} and {time} are left for Fill.
    /// </summary>
    private static readonly PosShiftTasksTexts En = new(
        "Shift tasks", "Shift tasks", "Today's tasks of this location.", "No connection: the list may be out of date.",
        "No connection: tasks are not available.", "You have no access to tasks.", "Tasks did not load.",
        "Not saved ({code}).", "Retry", "Loading…", "Nothing for today.", "Open on the site",
        "The browser did not open: {url}", "Done", "Done", "Reopen", "overdue", "due {date}", "important",
        "in progress", "blocked", "returned to finish", "{name} at {time}");

    /// <summary>
    /// Must keep exactly the English argument order, since every argument is positional.
    /// </summary>
    private static readonly PosShiftTasksTexts Ru = new(
        "Задачи смены", "Задачи смены", "Задачи точки на сегодня.", "Нет связи: список может быть устаревшим.",
        "Нет связи: задачи недоступны.", "Нет доступа к задачам.", "Задачи не загрузились.",
        "Не сохранено ({code}).", "Повторить", "Загружаю…", "На сегодня ничего.", "Открыть на сайте",
        "Браузер не открылся: {url}", "Готово", "Сделано", "Вернуть", "просрочено", "срок {date}", "важно",
        "в работе", "заблокировано", "возвращено доделать", "{name} в {time}");
}
