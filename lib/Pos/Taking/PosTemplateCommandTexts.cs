/*
 * Holds the labels and messages for the screen template commands (repeat line, receipt print, stop
 * list, split bill, favourites, firing a course) and for the stop-list sheet. FireCourseLabel
 * fills the {course} slot from a FireCourseStep. PosRepeatLine turns each reason a line cannot be
 * repeated into its message.
 */
using Garvora.Pos.OrderLifecycle;

namespace Garvora.Pos.Taking;

/// <summary>Тексты команд шаблона экрана и стоп-листа (русский; английский для "en"). Подстановки: {n}, {course}.</summary>
public sealed record PosTemplateCommandTexts
{
    /// <summary>
    /// Every property defaults to an empty string, so a text left out of an initializer shows as
    /// nothing rather than throwing.
    /// </summary>
    public string Repeat { get; init; } = "";
    public string PrintReceipt { get; init; } = "";
    public string StopList { get; init; } = "";
    public string SplitBill { get; init; } = "";
    public string Favorites { get; init; } = "";
    /// <summary>
    /// BlockText falls back to this for Block.Unavailable and for any other value it does not name.
    /// </summary>
    public string Unavailable { get; init; } = "";
    /// <summary>«Подать курс {course}».</summary>
    public string FireCourse { get; init; } = "";
    /// <summary>
    /// In both locales this is the message shown when there is no held course to fire.
    /// </summary>
    public string FireCourseNone { get; init; } = "";
    /// <summary>«Курс подан: строк {n}».</summary>
    public string FireCourseLines { get; init; } = "";
    public string StopToastError { get; init; } = "";
    public string StopEmptyMenu { get; init; } = "";
    public string StopOutNow { get; init; } = "";
    public string StopOutNowEmpty { get; init; } = "";
    public string StopInSale { get; init; } = "";
    public string StopNothingFound { get; init; } = "";
    public string StopRestore { get; init; } = "";
    public string StopUntilEod { get; init; } = "";
    public string StopOne { get; init; } = "";
    /// <summary>Подсказка поиска стоп-листа; {items} экран убирает.</summary>
    public string StopSearch { get; init; } = "";
    public string StopSubtitle { get; init; } = "";
    /// <summary>
    /// BlockText returns this for Block.NoLine.
    /// </summary>
    public string RepeatNoLine { get; init; } = "";
    /// <summary>
    /// BlockText returns this for Block.Weight.
    /// </summary>
    public string RepeatWeight { get; init; } = "";

    /// <summary>
    /// Builds a new instance on each call. "en" and "EN-GB" give English; "ru", "de" and null give
    /// Russian, because `locale?.StartsWith` yields null and null is not true.
    /// </summary>
    public static PosTemplateCommandTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true
            ? new()
            {
                Repeat = "Repeat line", PrintReceipt = "Print receipt", StopList = "Stop list", SplitBill = "Split bill",
                Favorites = "Favourites", Unavailable = "Not available now", FireCourse = "Fire course {course}",
                FireCourseNone = "No held course to fire", FireCourseLines = "Course fired: {n} lines",
                StopToastError = "Not saved. Try again.", StopEmptyMenu = "The menu is empty", StopOutNow = "Stopped now",
                StopOutNowEmpty = "Nothing is stopped", StopInSale = "On sale", StopNothingFound = "Nothing found",
                StopRestore = "Back on sale", StopUntilEod = "Until end of day", StopOne = "Stop",
                StopSearch = "Search {items}…", StopSubtitle = "Tap a dish to stop it or put it back on sale",
                RepeatNoLine = "Pick a line to repeat", RepeatWeight = "A weighed line is weighed again, not repeated",
            }
            : new()
            {
                Repeat = "Повторить строку", PrintReceipt = "Печать чека", StopList = "Стоп-лист", SplitBill = "Разделить счёт",
                Favorites = "Избранное", Unavailable = "Сейчас недоступно", FireCourse = "Подать курс {course}",
                FireCourseNone = "Нет придержанного курса", FireCourseLines = "Курс подан: строк {n}",
                StopToastError = "Не сохранено. Повторите.", StopEmptyMenu = "Меню пусто", StopOutNow = "Сейчас в стопе",
                StopOutNowEmpty = "В стопе ничего нет", StopInSale = "В продаже", StopNothingFound = "Ничего не найдено",
                StopRestore = "Вернуть в продажу", StopUntilEod = "До конца дня", StopOne = "В стоп",
                StopSearch = "Поиск {items}…", StopSubtitle = "Нажмите блюдо, чтобы поставить в стоп или вернуть в продажу",
                RepeatNoLine = "Выберите строку для повтора", RepeatWeight = "Весовую строку взвешивают заново, а не повторяют",
            };
}

/// <summary>
/// Example: with course 2 the English label is "Fire course 2". With a null step, {course} becomes
/// "" and TrimEnd drops the trailing space, giving "Fire course". The number is formatted with the
/// current culture.
/// </summary>
public static class PosTemplateCommandLabels
{
    /// <summary>«Подать курс 2»; без придержанного курса — просто «Подать курс».</summary>
    public static string FireCourseLabel(PosTemplateCommandTexts t, FireCourseStep? next) =>
        t.FireCourse.Replace("{course}", next?.Course.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? "", StringComparison.Ordinal).TrimEnd();
}

/// <summary>Повтор строки: ещё раз та же строка с тем же выбором.</summary>
public static class PosRepeatLine
{
    /// <summary>
    /// These are the reasons a line cannot be repeated: no line is picked, the line is weighed, or
    /// repeating is unavailable.
    /// </summary>
    public enum Block
    {
        NoLine,
        Weight,
        Unavailable,
    }

    /// <summary>
    /// The default arm also covers any integer cast to Block that the enum does not name.
    /// </summary>
    public static string BlockText(PosTemplateCommandTexts t, Block b) => b switch
    {
        Block.NoLine => t.RepeatNoLine,
        Block.Weight => t.RepeatWeight,
        _ => t.Unavailable,
    };
}
