using System.Globalization;

namespace Garvora.Orders.Shift;

/// <summary>Время смен в часовом поясе точки.</summary>
public static class ShiftLogic
{
    /// <summary>Пояс по имени (IANA или Windows); неизвестный или пустой — <paramref name="fallback"/>.</summary>
    public static TimeZoneInfo ZoneOf(string? id, TimeZoneInfo fallback)
    {
        if (string.IsNullOrWhiteSpace(id)) return fallback;
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { return fallback; }
    }

    public static DateTimeOffset InZone(DateTimeOffset at, TimeZoneInfo zone) => TimeZoneInfo.ConvertTime(at, zone);

    /// <summary>«ЧЧ:ММ» в поясе точки.</summary>
    public static string ClockTime(DateTimeOffset at, TimeZoneInfo zone) => InZone(at, zone).ToString("HH:mm", CultureInfo.InvariantCulture);
}
