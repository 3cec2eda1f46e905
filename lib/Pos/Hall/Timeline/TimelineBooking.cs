using System.Globalization;
using Garvora.Orders.Hall;

namespace Garvora.Pos.Hall.Timeline;

/// <summary>Черновик брони из формы графика: стол (пустой — без стола), начало, длительность, гости, гость.</summary>
public sealed record TimelineDraft(string TableId, string TableName, long StartMs, int DurationMinutes, int PartySize,
    string Name, string Phone, string? Comment);

public enum TimelineDraftError
{
    None,
    NameRequired,
    BadPartySize,
    BadDuration,
    /// <summary>На этом столе в это время уже есть живая бронь.</summary>
    TimeConflict,
}

/// <summary>Изменённые поля брони; null у поля — не менялось.</summary>
public sealed record ReservationPatch
{
    public string? Start { get; init; }
    public int? DurationMinutes { get; init; }
    public int? PartySize { get; init; }
    public string? Name { get; init; }
    public string? Phone { get; init; }
    public string? CodeId { get; init; }
    public string? TableLabel { get; init; }
}

/// <summary>Правила брони в графике: что можно править, куда переносить, проверка черновика, изменения.</summary>
public static class TimelineBooking
{
    public static readonly IReadOnlyList<int> Durations = [60, 90, 120, 180, 240];
    public const int MaxParty = 50;

    /// <summary>Правится бронь, которая ещё идёт: ожидает, подтверждена или гости сели.</summary>
    public static bool Editable(Reservation r) => r.IsLive;

    /// <summary>Два интервала [начало, конец) пересекаются.</summary>
    private static bool Overlap(long aStart, long aEnd, long bStart, long bEnd) => aStart < bEnd && bStart < aEnd;

    /// <summary>Живые брони стола <paramref name="codeId"/>, кроме <paramref name="exceptId"/>, пересекающие интервал.</summary>
    public static bool Conflicts(string codeId, long startMs, int durationMinutes, IEnumerable<Reservation> all, string? exceptId) =>
        all.Any(o => o.Id != exceptId && o.IsLive && o.CodeId == codeId
                     && HallLogic.ParseIsoMillis(o.Start) is { } s
                     && Overlap(startMs, startMs + durationMinutes * 60_000L, s, s + o.DurationMinutes * 60_000L));

    /// <summary>Бронь можно перенести на стол, если там в её время нет другой живой брони.</summary>
    public static bool CanMoveTo(Reservation r, string codeId, IEnumerable<Reservation> all) =>
        HallLogic.ParseIsoMillis(r.Start) is not { } start || !Conflicts(codeId, start, r.DurationMinutes, all, r.Id);

    public static TimelineDraft DraftOf(Reservation r, string tableName) =>
        new(r.CodeId ?? "", tableName, HallLogic.ParseIsoMillis(r.Start) ?? 0, r.DurationMinutes, r.PartySize,
            r.Name, r.Phone ?? "", r.Comment);

    /// <summary>
    /// Проверка черновика по порядку: имя, число гостей (1–50), длительность (от минуты до суток), затем
    /// пересечение с другой живой бронью того же стола (правка не конфликтует сама с собой).
    /// </summary>
    public static TimelineDraftError Validate(TimelineDraft d, IEnumerable<Reservation> all, string? editingId)
    {
        if (string.IsNullOrWhiteSpace(d.Name)) return TimelineDraftError.NameRequired;
        if (d.PartySize < 1 || d.PartySize > MaxParty) return TimelineDraftError.BadPartySize;
        if (d.DurationMinutes <= 0 || d.DurationMinutes > 24 * 60) return TimelineDraftError.BadDuration;
        if (d.TableId.Length > 0 && Conflicts(d.TableId, d.StartMs, d.DurationMinutes, all, editingId))
            return TimelineDraftError.TimeConflict;
        return TimelineDraftError.None;
    }

    public static string Iso(long ms) =>
        DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    public static NewReservationInput Input(TimelineDraft d) =>
        new(Iso(d.StartMs), d.DurationMinutes, d.PartySize, d.Name.Trim(), Blank(d.Phone), Blank(d.Comment),
            CodeId: d.TableId.Length > 0 ? d.TableId : null, CodeName: d.TableId.Length > 0 ? d.TableName : null);

    /// <summary>Только изменённые поля; null — ничего не изменилось.</summary>
    public static ReservationPatch? EditPatch(Reservation r, TimelineDraft d)
    {
        var start = HallLogic.ParseIsoMillis(r.Start) == d.StartMs ? null : Iso(d.StartMs);
        var table = (r.CodeId ?? "") == d.TableId ? null : d.TableId;
        var patch = new ReservationPatch
        {
            Start = start,
            DurationMinutes = r.DurationMinutes == d.DurationMinutes ? null : d.DurationMinutes,
            PartySize = r.PartySize == d.PartySize ? null : d.PartySize,
            Name = r.Name == d.Name.Trim() ? null : d.Name.Trim(),
            Phone = (r.Phone ?? "") == d.Phone.Trim() ? null : d.Phone.Trim(),
            CodeId = table,
            TableLabel = table is null ? null : d.TableName,
        };
        return patch == new ReservationPatch() ? null : patch;
    }
}
