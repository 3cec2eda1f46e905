/*
 * Supplies the captions of the reservation timeline and the bill-merge dialog as two fixed sets,
 * Russian and English, picked by the locale prefix. Templated captions carry {name} placeholders
 * that callers replace one key at a time with Fill, and BillMergePick.ConfirmText nests Fill calls
 * to build the merge confirmations.
 */
namespace Garvora.Pos.Hall.Timeline;

/// <summary>Подписи графика броней и объединения счетов. Подстановки — {имя} через <see cref="Fill"/>.</summary>
public sealed record PosHallTimelineTexts
{
    /// <summary>
    /// Every caption defaults to an empty string, so a set created with new() and only some
    /// initializers shows blanks for the rest.
    /// </summary>
    public string Timeline { get; init; } = "";
    public string PrevDay { get; init; } = "";
    public string NextDay { get; init; } = "";
    public string Today { get; init; } = "";
    /// <summary>
    /// Holds the {n} placeholder, which stays in the text unless a caller fills it.
    /// </summary>
    public string Count { get; init; } = "";
    public string Hint { get; init; } = "";
    public string NoTables { get; init; } = "";
    public string NoTable { get; init; } = "";
    /// <summary>
    /// Carries two placeholders, {table} and {t}; each needs its own Fill call.
    /// </summary>
    public string NewAt { get; init; } = "";
    public string BusyNow { get; init; } = "";
    public string Seating { get; init; } = "";
    /// <summary>
    /// Conflict and OverlapWarning both describe a table booked twice at once, the condition
    /// HallPanelController.Overlaps checks through TimelineBooking.Conflicts.
    /// </summary>
    public string Conflict { get; init; } = "";
    public string EditTitle { get; init; } = "";
    public string OverlapWarning { get; init; } = "";
    public string CompletedHint { get; init; } = "";
    public string Edit { get; init; } = "";
    public string Save { get; init; } = "";
    public string UpdateRejected { get; init; } = "";
    public string Updated { get; init; } = "";
    public string MergeOpen { get; init; } = "";
    public string MergeTitle { get; init; } = "";
    public string MergeSectionOpenBills { get; init; } = "";
    public string MergeSectionMoveTable { get; init; } = "";
    public string MergeNoOpenBills { get; init; } = "";
    public string MergeNoFreeTables { get; init; } = "";
    public string MergeItemsSuffix { get; init; } = "";
    public string MergePull { get; init; } = "";
    public string MergePush { get; init; } = "";
    public string MergeConfirmTitle { get; init; } = "";
    public string MergeConfirmBtn { get; init; } = "";
    public string MergeBack { get; init; } = "";
    public string MergeCancel { get; init; } = "";
    /// <summary>
    /// Relates to BillMergePick.PrecheckTarget, which names the bill losing items and so holding a
    /// stale pre-bill; a move to a table has no such bill.
    /// </summary>
    public string MergePrecheckWarn { get; init; } = "";
    public string MergeDone { get; init; } = "";
    public string MergeMovedDone { get; init; } = "";
    /// <summary>Шаблоны текста подтверждения: {from}, {to}, {table}, {amount}.</summary>
    public string MergePullConfirm { get; init; } = "";
    /// <summary>
    /// Pull and Push use the same wording in both sets. The direction comes only from which label
    /// ConfirmText puts into {from} and {to}. {amount} is the sum of both bills' totals, so totals
    /// of 300 and 450 give money(750).
    /// </summary>
    public string MergePushConfirm { get; init; } = "";
    /// <summary>
    /// Uses {table} instead of {to}; ConfirmText fills it with the chosen table's name and fills no
    /// amount.
    /// </summary>
    public string MergeMoveConfirm { get; init; } = "";

    /// <summary>
    /// Replaces every occurrence of the key and leaves the template unchanged when the key is
    /// absent, so Fill("{from} → {to}", "from", "A") gives "A → {to}".
    /// </summary>
    public static string Fill(string template, string key, string value) => template.Replace("{" + key + "}", value);

    /// <summary>
    /// The prefix test ignores case: "en", "EN-gb" and "english" pick English, while null, an empty
    /// string or any other locale falls back to Russian.
    /// </summary>
    public static PosHallTimelineTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    /// <summary>
    /// Default set, used for every locale that does not start with "en".
    /// </summary>
    private static readonly PosHallTimelineTexts Ru = new()
    {
        Timeline = "График столов", PrevDay = "Предыдущий день", NextDay = "Следующий день", Today = "Сегодня",
        Count = "Броней: {n}", Hint = "Нажмите на свободное место строки, чтобы забронировать стол.",
        NoTables = "В точке нет столов.", NoTable = "Без стола", NewAt = "Бронь: {table}, {t}", BusyNow = "занят сейчас",
        Seating = "гости за столом", Conflict = "пересекается с другой бронью", EditTitle = "Бронь",
        OverlapWarning = "Стол в это время уже забронирован", CompletedHint = "Бронь завершена — изменить нельзя.",
        Edit = "Изменить", Save = "Сохранить", UpdateRejected = "Бронь не изменена. Повторите.", Updated = "Бронь изменена",
        MergeOpen = "Объединить счета", MergeTitle = "Объединение счетов", MergeSectionOpenBills = "Открытые счета",
        MergeSectionMoveTable = "Пересадить на свободный стол", MergeNoOpenBills = "Других открытых счетов нет.",
        MergeNoFreeTables = "Свободных столов нет.", MergeItemsSuffix = "поз.", MergePull = "Забрать сюда",
        MergePush = "Отдать туда", MergeConfirmTitle = "Подтвердите", MergeConfirmBtn = "Подтвердить", MergeBack = "Назад",
        MergeCancel = "Отмена", MergePrecheckWarn = "По счёту уже напечатан пречек — его придётся напечатать заново.",
        MergeDone = "Счета объединены", MergeMovedDone = "Счёт пересажен",
        MergePullConfirm = "Перенести позиции счёта {from} в счёт {to} ({amount})?",
        MergePushConfirm = "Перенести позиции счёта {from} в счёт {to} ({amount})?",
        MergeMoveConfirm = "Пересадить счёт {from} за стол {table}?",
    };

    /// <summary>
    /// Must define the same captions and placeholders as the Russian set, since callers fill keys
    /// without knowing the locale.
    /// </summary>
    private static readonly PosHallTimelineTexts En = new()
    {
        Timeline = "Table timeline", PrevDay = "Previous day", NextDay = "Next day", Today = "Today",
        Count = "Bookings: {n}", Hint = "Tap a free spot on a row to book that table.",
        NoTables = "This location has no tables.", NoTable = "No table", NewAt = "Book {table} at {t}", BusyNow = "busy now",
        Seating = "seated", Conflict = "overlaps another booking", EditTitle = "Booking",
        OverlapWarning = "The table is already booked at that time", CompletedHint = "The booking is finished and can't be changed.",
        Edit = "Edit", Save = "Save", UpdateRejected = "The booking was not changed. Try again.", Updated = "Booking changed",
        MergeOpen = "Merge bills", MergeTitle = "Merge bills", MergeSectionOpenBills = "Open bills",
        MergeSectionMoveTable = "Move to a free table", MergeNoOpenBills = "No other open bills.",
        MergeNoFreeTables = "No free tables.", MergeItemsSuffix = "items", MergePull = "Bring here",
        MergePush = "Send there", MergeConfirmTitle = "Confirm", MergeConfirmBtn = "Confirm", MergeBack = "Back",
        MergeCancel = "Cancel", MergePrecheckWarn = "A pre-bill was printed for this bill; it will have to be printed again.",
        MergeDone = "Bills merged", MergeMovedDone = "Bill moved",
        MergePullConfirm = "Move the items of bill {from} into bill {to} ({amount})?",
        MergePushConfirm = "Move the items of bill {from} into bill {to} ({amount})?",
        MergeMoveConfirm = "Move bill {from} to table {table}?",
    };
}
