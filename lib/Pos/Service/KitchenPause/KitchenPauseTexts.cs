/*
 * Holds the kitchen pause dialog strings in Russian and English as two shared immutable instances;
 * ForLocale picks one by an "en" prefix and Fill substitutes placeholders. Both instances use the
 * same placeholder names ({m}, {t}, {state}, {n}), so one Fill call works for either language.
 */
namespace Garvora.Pos.Service.KitchenPause;

/// <summary>Тексты паузы кухни на языке кассы (русский; английский для "en"). Подстановки — {имя}.</summary>
public sealed record KitchenPauseTexts
{
    public string Cmd { get; init; } = "";
    public string Title { get; init; } = "";
    public string Hint { get; init; } = "";
    public string Close { get; init; } = "";
    public string StateOpen { get; init; } = "";
    public string StatePaused { get; init; } = "";
    /// <summary>{m}</summary>
    public string StateBusy { get; init; } = "";
    /// <summary>{t}</summary>
    public string Until { get; init; } = "";
    /// <summary>{state}</summary>
    public string LastKnown { get; init; } = "";
    public string ReadFailed { get; init; } = "";
    /// <summary>
    /// Offline reports a missing connection; ReadFailed reports a read that got no usable state.
    /// </summary>
    public string Offline { get; init; } = "";
    public string Reason { get; init; } = "";
    public string ReasonPh { get; init; } = "";
    public string BusyExtra { get; init; } = "";
    /// <summary>{n}</summary>
    public string BusyPlus { get; init; } = "";
    /// <summary>
    /// P30, P60, EndOfDay and Resume label the timed pauses and the return to open.
    /// </summary>
    public string P30 { get; init; } = "";
    public string P60 { get; init; } = "";
    public string EndOfDay { get; init; } = "";
    public string Resume { get; init; } = "";
    public string Applying { get; init; } = "";
    public string Applied { get; init; } = "";
    public string Resumed { get; init; } = "";
    public string Forbidden { get; init; } = "";
    public string SaveFailed { get; init; } = "";

    /// <summary>
    /// Replaces every occurrence with an ordinal match: Fill("Busy +{n} min", "n", "15") gives
    /// "Busy +15 min". A name not found leaves the template unchanged, and only one placeholder is
    /// filled per call, so StateBusy with Until needs a separate call for each.
    /// </summary>
    public static string Fill(string template, string name, string value) =>
        template.Replace("{" + name + "}", value, StringComparison.Ordinal);

    /// <summary>
    /// The prefix test ignores case: "en-US" selects English, while null or any other language
    /// falls back to Russian.
    /// </summary>
    public static KitchenPauseTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    /// <summary>
    /// Busy and the pause presets share one Reason field; ReasonPh marks it as optional.
    /// </summary>
    private static readonly KitchenPauseTexts Ru = new()
    {
        Cmd = "Пауза кухни",
        Title = "Пауза кухни",
        Hint = "Пауза останавливает приём онлайн-заказов точки; «занято» добавляет минуты к времени готовки.",
        Close = "Закрыть",
        StateOpen = "Кухня принимает заказы",
        StatePaused = "Кухня на паузе",
        StateBusy = "Кухня занята: +{m} мин",
        Until = "до {t}",
        LastKnown = "Последнее известное: {state}",
        ReadFailed = "Состояние кухни не прочитано.",
        Offline = "Нет сети: пауза кухни недоступна.",
        Reason = "Причина",
        ReasonPh = "Необязательно",
        BusyExtra = "Добавка к времени готовки",
        BusyPlus = "Занято +{n} мин",
        P30 = "Пауза 30 мин",
        P60 = "Пауза 60 мин",
        EndOfDay = "До конца дня",
        Resume = "Возобновить приём",
        Applying = "Сохраняем…",
        Applied = "Пауза кухни включена",
        Resumed = "Кухня снова принимает заказы",
        Forbidden = "Нужны права администратора зала.",
        SaveFailed = "Не сохранено",
    };

    private static readonly KitchenPauseTexts En = new()
    {
        Cmd = "Kitchen pause",
        Title = "Kitchen pause",
        Hint = "A pause stops the location's online orders; busy adds minutes to the preparation time.",
        Close = "Close",
        StateOpen = "The kitchen takes orders",
        StatePaused = "The kitchen is paused",
        StateBusy = "The kitchen is busy: +{m} min",
        Until = "until {t}",
        LastKnown = "Last known: {state}",
        ReadFailed = "The kitchen state could not be read.",
        Offline = "Offline: kitchen pause is unavailable.",
        Reason = "Reason",
        ReasonPh = "Optional",
        BusyExtra = "Extra preparation time",
        BusyPlus = "Busy +{n} min",
        P30 = "Pause 30 min",
        P60 = "Pause 60 min",
        EndOfDay = "Until end of day",
        Resume = "Resume orders",
        Applying = "Saving…",
        Applied = "Kitchen pause is on",
        Resumed = "The kitchen takes orders again",
        Forbidden = "Hall admin rights needed.",
        SaveFailed = "Not saved",
    };
}
