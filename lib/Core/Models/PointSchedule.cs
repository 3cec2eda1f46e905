namespace Garvora.Core.Models;

/// <summary>Часовой пояс расписаний точки.</summary>
public static class PointSchedule
{
    /// <summary>Основной пояс страны, где он один на всю страну или на её столицу (ISO 3166-1 alpha-2).</summary>
    private static readonly IReadOnlyDictionary<string, string> CountryZones = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["RU"] = "Europe/Moscow", ["BY"] = "Europe/Minsk", ["GE"] = "Asia/Tbilisi", ["AM"] = "Asia/Yerevan",
        ["AZ"] = "Asia/Baku", ["KZ"] = "Asia/Almaty", ["UZ"] = "Asia/Tashkent", ["KG"] = "Asia/Bishkek",
        ["TJ"] = "Asia/Dushanbe", ["UA"] = "Europe/Kyiv", ["MD"] = "Europe/Chisinau", ["RS"] = "Europe/Belgrade",
        ["TR"] = "Europe/Istanbul", ["DE"] = "Europe/Berlin", ["GB"] = "Europe/London", ["CY"] = "Asia/Nicosia",
        ["AE"] = "Asia/Dubai", ["TH"] = "Asia/Bangkok", ["ME"] = "Europe/Podgorica", ["PL"] = "Europe/Warsaw",
    };

    /// <summary>
    /// Пояс расписания: заданный в расписании, иначе пояс точки, иначе основной пояс её страны; неизвестно — null.
    /// </summary>
    public static string? ScheduleTimezone(string? scheduleTimezone, string? locationTimezone, string? country) =>
        !string.IsNullOrWhiteSpace(scheduleTimezone) ? scheduleTimezone
        : !string.IsNullOrWhiteSpace(locationTimezone) ? locationTimezone
        : country is not null && CountryZones.TryGetValue(country.Trim(), out var zone) ? zone
        : null;
}
