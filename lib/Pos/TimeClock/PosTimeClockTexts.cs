/*
 * Holds the time-clock screen's captions as one fixed set of strings for each of the two
 * languages. ForLocale picks a set, and the label methods map clock actions, buckets and errors
 * onto fields of that set. Captions that carry {name}, {action}, {time}, {from} or {to} are filled
 * in through Fill.
 */
namespace Garvora.Pos.TimeClock;

/// <summary>Подписи учёта времени по языку (ru, иначе en).</summary>
public sealed record PosTimeClockTexts(
    string Clock, string Break, string TitleSelf, string TitleHall, string HintSelf, string HintHall, string HintHallLead,
    string NotCashShift, string Offline, string Loading, string LoadFailed, string Retry, string Empty, string Close,
    string Since, string Planned, string Pin, string PinTitle, string PinHint, string Cancel, string Confirm,
    string LeaveAnyway, string ReviewPending, string ReviewNoted,
    string In, string Out, string BreakStart, string BreakEnd, string SelfIn, string SelfOut,
    string OnShift, string OnBreak, string PlannedBucket, string OpenBucket, string DoneBucket,
    string Done, string ErrOpenChecks, string ErrPin, string ErrNotAllowed, string ErrOffline, string ErrFailed)
{
    /// <summary>
    /// A null locale becomes "" and so gets English. Any tag starting with "ru" in any case, such
    /// as "ru-RU" or "RU", gets Russian, and every other tag falls back to English.
    /// </summary>
    public static PosTimeClockTexts ForLocale(string? locale) =>
        (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    /// <summary>
    /// Every occurrence of "{key}" is replaced, and a missing key leaves the template as it was.
    /// For example, Fill("{name}: {action} marked.", "name", "Ann") gives "Ann: {action} marked.",
    /// so each placeholder needs its own call.
    /// </summary>
    public static string Fill(string template, string key, string value) => template.Replace("{" + key + "}", value);

    /// <summary>
    /// Only In and Out change wording on the self route ("Start my shift" instead of "Start").
    /// Break labels are the same on both routes. The default arm covers BreakEnd and any value
    /// outside the enum.
    /// </summary>
    public string ActionLabel(ClockAction a, bool self) => a switch
    {
        ClockAction.In => self ? SelfIn : In,
        ClockAction.Out => self ? SelfOut : Out,
        ClockAction.BreakStart => BreakStart,
        _ => BreakEnd,
    };

    /// <summary>
    /// Planned maps to PlannedBucket because the Planned field holds the "planned {from}–{to}"
    /// template, not the group caption.
    /// </summary>
    public string BucketLabel(ClockBucket b) => b switch
    {
        ClockBucket.OnShift => OnShift,
        ClockBucket.OnBreak => OnBreak,
        ClockBucket.Planned => PlannedBucket,
        ClockBucket.Open => OpenBucket,
        _ => DoneBucket,
    };

    /// <summary>
    /// The action is always labelled as on the hall route. With the English set, DoneText("Ann",
    /// In) fills "{name}" first and then "{action}", giving "Ann: Start marked.".
    /// </summary>
    public string DoneText(string name, ClockAction action) =>
        Fill(Fill(Done, "name", name), "action", ActionLabel(action, false));

    /// <summary>
    /// OpenChecks gets the same text whether or not CanConfirm is set. Failed and any other case
    /// share ErrFailed.
    /// </summary>
    public string ErrorText(ClockError e) => e switch
    {
        ClockError.OpenChecks => ErrOpenChecks,
        ClockError.WrongPin => ErrPin,
        ClockError.NotAllowed => ErrNotAllowed,
        ClockError.Offline => ErrOffline,
        _ => ErrFailed,
    };

    /// <summary>
    /// The arguments are positional and all strings, so their order must follow the record's 41
    /// parameters exactly. A swap would only show up as the wrong caption on screen.
    /// </summary>
    private static readonly PosTimeClockTexts En = new(
        "Time clock", "Break", "My time", "Staff time", "Mark your start, breaks and end.",
        "Tap a person's mark; they confirm with their PIN.", "Tap a person's mark.",
        "This is working time, not the cash shift.", "No connection: marks are off until it is back.",
        "Loading…", "Staff times did not load.", "Retry", "No staff to show.", "Done",
        "since {time}", "planned {from}–{to}", "PIN", "PIN of {name}", "{name} enters their PIN to confirm.", "Cancel", "Confirm",
        "Leave anyway", "Sent to the manager for review.", "Noted as off the schedule.",
        "Start", "End", "Break", "Back from break", "Start my shift", "End my shift",
        "On shift", "On break", "Scheduled", "Not closed", "Finished",
        "{name}: {action} marked.", "Bills of this person are still open.", "Wrong PIN.",
        "This mark does not fit the current state.", "No connection.", "The mark was not saved.");

    /// <summary>
    /// Keep the same order and placeholders as the English set, because the same Fill calls run
    /// over whichever set is picked.
    /// </summary>
    private static readonly PosTimeClockTexts Ru = new(
        "Учёт времени", "Перерыв", "Моё время", "Время сотрудников", "Отметьте начало, перерывы и конец работы.",
        "Нажмите отметку сотрудника; он подтвердит своим PIN.", "Нажмите отметку сотрудника.",
        "Это рабочее время, не кассовая смена.", "Нет связи: отметки недоступны, пока она не вернётся.",
        "Загружаю…", "Время сотрудников не загрузилось.", "Повторить", "Сотрудников нет.", "Готово",
        "с {time}", "по графику {from}–{to}", "PIN", "PIN: {name}", "{name} вводит свой PIN для подтверждения.", "Отмена", "Подтвердить",
        "Всё равно уйти", "Отправлено менеджеру на проверку.", "Отмечено как отклонение от графика.",
        "Пришёл", "Ушёл", "Перерыв", "С перерыва", "Начать смену", "Закончить смену",
        "На смене", "На перерыве", "По графику", "Не закрыты", "Закончили",
        "{name}: отмечено «{action}».", "У сотрудника есть открытые счета.", "Неверный PIN.",
        "Эта отметка не подходит к текущему состоянию.", "Нет связи.", "Отметка не сохранилась.");
}
