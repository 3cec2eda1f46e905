/*
 * Holds the manager-call strings in Russian and English and picks one set by locale; only a locale
 * starting with "en" gets English, and every other value, including null, gets Russian.
 */
namespace Garvora.Pos.ManagerAssist;

/// <summary>Тексты зова менеджера на языке кассы (русский; английский для "en").</summary>
public sealed record ManagerAssistTexts
{
    public string Assist { get; init; } = "";
    public string CooldownHint { get; init; } = "";
    public string Message { get; init; } = "";
    /// <summary>
    /// The {n} placeholder is replaced through Fill(template, "n", value); Fill replaces every
    /// occurrence and returns the template unchanged when the placeholder is absent.
    /// </summary>
    public string Sent { get; init; } = "";
    public string Nobody { get; init; } = "";
    public string Offline { get; init; } = "";
    public string Failed { get; init; } = "";

    public static string Fill(string template, string key, string value) => template.Replace("{" + key + "}", value);

    /// <summary>
    /// For a null locale the ?. call yields null, and the == true comparison turns that into false,
    /// so null selects Ru.
    /// </summary>
    public static ManagerAssistTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    private static readonly ManagerAssistTexts Ru = new()
    {
        Assist = "Позвать менеджера",
        CooldownHint = "Менеджера уже позвали — подождите минуту",
        Message = "Нужна помощь на кассе",
        Sent = "Менеджер позван ({n})",
        Nobody = "На точке сейчас нет менеджера",
        Offline = "Нет связи — менеджер не позван",
        Failed = "Не удалось позвать менеджера",
    };

    private static readonly ManagerAssistTexts En = new()
    {
        Assist = "Call a manager",
        CooldownHint = "A manager was just called — wait a minute",
        Message = "Help needed at the till",
        Sent = "Manager called ({n})",
        Nobody = "No manager at this location now",
        Offline = "No connection — manager not called",
        Failed = "Could not call a manager",
    };
}
