using System.Globalization;

namespace Garvora.Pos.Taking;

/// <summary>
/// Проверка возраста точки (раздел "ageCheck" настроек точки): включена ли, с какого возраста и какие категории
/// и позиции меню под неё попадают.
/// </summary>
public sealed record AgeCheckSettings(bool Enabled, int MinAge, IReadOnlyList<string> Categories, IReadOnlyList<string> Items)
{
    public static readonly AgeCheckSettings Off = new(false, 18, [], []);
}

/// <summary>Строка чека, для которой спрашивают возраст.</summary>
public sealed record AgeCheckLine(string LineId, string Label);

/// <summary>Вопрос о возрасте: новый вопрос — новый <see cref="Token"/>.</summary>
public sealed record AgeCheckPrompt(string Token, int MinAge, IReadOnlyList<AgeCheckLine> Lines);

/// <summary>Дата рождения из набранного текста и полные годы.</summary>
public static class AgeCheckRules
{
    private static readonly string[] Formats = ["d.M.yyyy", "d/M/yyyy", "d-M-yyyy", "yyyy-M-d", "ddMMyyyy", "d.M.yy", "d/M/yy", "ddMMyy"];

    /// <summary>
    /// Дата рождения: "15.06.1990", "15/06/1990", "1990-06-15", "15061990", с годом из двух цифр — в прошлом
    /// веке, если иначе дата в будущем. Дата в будущем или старше 120 лет — не дата.
    /// </summary>
    public static DateOnly? ParseBirthDate(string? text, DateOnly today)
    {
        var s = (text ?? "").Trim();
        if (!DateOnly.TryParseExact(s, Formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return null;
        var twoDigitYear = s.Length is 6 or 8 && !s.Contains('-') && (s.Length == 6 || s.Count(c => c is '.' or '/') == 2 && s.Split('.', '/')[^1].Length == 2);
        if (twoDigitYear)
        {
            var year = today.Year / 100 * 100 + d.Year % 100;
            if (year > today.Year) year -= 100;
            d = new DateOnly(year, d.Month, Math.Min(d.Day, DateTime.DaysInMonth(year, d.Month)));
        }
        return d > today || d.Year < today.Year - 120 ? null : d;
    }

    public static int FullYears(DateOnly birth, DateOnly today)
    {
        var years = today.Year - birth.Year;
        return today < birth.AddYears(years) ? years - 1 : years;
    }
}
