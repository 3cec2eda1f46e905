using System.Globalization;
using Garvora.Core.Models;
using Garvora.Orders.Hall;

namespace Garvora.Pos.Hall.Timeline;

/// <summary>Входные данные графика броней на день точки.</summary>
public sealed record ReservationTimelineInput(string Day, TimeZoneInfo Zone, IReadOnlyList<TimelineTable> Tables,
    IReadOnlyList<Reservation> Reservations, IReadOnlyList<OrderSummary> OpenOrders, long NowMs, int FromHour, int ToHour);

/// <summary>Строка графика: стол (пустой id — брони без стола).</summary>
public sealed record TimelineTable(string Id, string Name);

/// <summary>Отметка часа на шкале: подпись и доля ширины дня (0–1).</summary>
public sealed record TimelineHour(string Label, double At);

public enum TimelineBarKind
{
    Booking,
    /// <summary>Гости сидят сейчас: открытый заказ стола.</summary>
    Seating,
}

/// <summary>
/// Полоса на строке стола: бронь или идущий заказ. Left и Width — доли ширины дня; Lane — ряд внутри строки,
/// чтобы пересекающиеся полосы не накладывались. Conflict — бронь пересекается с другой на том же столе.
/// </summary>
public sealed record TimelineBar(string Id, TimelineBarKind Kind, long StartMs, long EndMs, double Left, double Width,
    int Lane, string? Status, Reservation? Reservation, bool Conflict);

public sealed record TimelineRow(string TableId, string Name, IReadOnlyList<TimelineBar> Bars, int Lanes, bool BusyNow);

/// <summary>График дня: шкала часов, строки столов, линия «сейчас» (доля; null — сейчас вне дня).</summary>
public sealed record ReservationTimelineModel(long DayStartMs, long DayEndMs, IReadOnlyList<TimelineHour> Hours,
    IReadOnlyList<TimelineRow> Rows, double? Now, int ReservationCount);

/// <summary>
/// График броней по столам на один день точки. Дни и часы — по часовому поясу точки; шаг слота — 15 минут.
/// </summary>
public static class ReservationTimeline
{
    public const int SlotMinutes = 15;

    public static TimeZoneInfo ZoneOf(LocationInfo? location)
    {
        if (location?.Timezone is { Length: > 0 } id)
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { }
        }
        return TimeZoneInfo.Local;
    }

    /// <summary>День точки (yyyy-MM-dd) в момент <paramref name="nowMs"/>.</summary>
    public static string Today(long nowMs, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(nowMs), zone).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static string ShiftDay(string day, int days) =>
        DateTime.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Часы:минуты точки в момент <paramref name="ms"/>.</summary>
    public static string Clock(long ms, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), zone).ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>Время на стене точки в день <paramref name="day"/> как мс Unix (UTC).</summary>
    public static long VenueLocalToUtc(string day, int hour, int minute, TimeZoneInfo zone)
    {
        var local = DateTime.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddHours(hour).AddMinutes(minute);
        return new DateTimeOffset(local, zone.GetUtcOffset(local)).ToUnixTimeMilliseconds();
    }

    public static IReadOnlyList<TimelineTable> TablesOf(IReadOnlyList<TableCode> codes) =>
        codes.Select(c => new TimelineTable(c.Id, c.Name)).ToList();

    /// <summary>Открытые заказы точки за столами.</summary>
    public static IReadOnlyList<OrderSummary> OpenOrdersOf(IReadOnlyList<OrderSummary> orders, string? locationId) =>
        orders.Where(o => o.LocationId == locationId && !string.IsNullOrEmpty(o.QrCode) && HallLogic.IsOpenOrderStatus(o.Status)).ToList();

    /// <summary>
    /// Строит график: окно дня с <see cref="ReservationTimelineInput.FromHour"/> до ToHour, строка на стол
    /// (и строка без стола, если есть такие брони), полосы броней, пересекающих окно, и идущих заказов.
    /// Отменённые брони и неявки не рисуются.
    /// </summary>
    public static ReservationTimelineModel Build(ReservationTimelineInput input)
    {
        var dayStart = VenueLocalToUtc(input.Day, input.FromHour, 0, input.Zone);
        var dayEnd = VenueLocalToUtc(input.Day, input.ToHour, 0, input.Zone);
        var span = Math.Max(1, dayEnd - dayStart);
        var hours = Enumerable.Range(input.FromHour, input.ToHour - input.FromHour + 1)
            .Select(h => new TimelineHour((h % 24).ToString("00", CultureInfo.InvariantCulture) + ":00",
                (VenueLocalToUtc(input.Day, h, 0, input.Zone) - dayStart) / (double)span))
            .ToList();
        var shown = input.Reservations
            .Where(r => r.Status is not ("cancelled" or "no-show"))
            .Select(r => (r, start: HallLogic.ParseIsoMillis(r.Start)))
            .Where(p => p.start is { } s && s < dayEnd && s + p.r.DurationMinutes * 60_000L > dayStart)
            .Select(p => (p.r, start: p.start!.Value))
            .ToList();
        var tables = input.Tables.ToList();
        if (shown.Any(p => string.IsNullOrEmpty(p.r.CodeId) || tables.All(t => t.Id != p.r.CodeId)))
            tables.Add(new TimelineTable("", ""));
        var rows = new List<TimelineRow>();
        foreach (var table in tables)
        {
            var bars = new List<(long Start, long End, TimelineBarKind Kind, Reservation? R, string Id)>();
            foreach (var (r, start) in shown.Where(p => table.Id.Length == 0
                         ? string.IsNullOrEmpty(p.r.CodeId) || input.Tables.All(t => t.Id != p.r.CodeId)
                         : p.r.CodeId == table.Id))
                bars.Add((start, start + r.DurationMinutes * 60_000L, TimelineBarKind.Booking, r, r.Id));
            var seated = input.OpenOrders.Where(o => table.Id.Length > 0 && o.QrCode == table.Id).ToList();
            foreach (var o in seated)
            {
                var from = HallLogic.ParseIsoMillis(o.SessionStart) ?? input.NowMs;
                if (from < dayEnd && input.NowMs > dayStart)
                    bars.Add((from, Math.Max(input.NowMs, from + SlotMinutes * 60_000L), TimelineBarKind.Seating, null, "o-" + o.OrderId));
            }
            var laneEnds = new List<long>();
            var placed = new List<TimelineBar>();
            foreach (var b in bars.OrderBy(b => b.Start))
            {
                var lane = laneEnds.FindIndex(end => end <= b.Start);
                if (lane < 0) { lane = laneEnds.Count; laneEnds.Add(b.End); }
                else laneEnds[lane] = b.End;
                var conflict = b.R is { } mine && table.Id.Length > 0
                    && bars.Any(o => o.R is { } other && other.Id != mine.Id && other.IsLive && mine.IsLive
                                     && o.Start < b.End && b.Start < o.End);
                var left = Math.Max(0, (b.Start - dayStart) / (double)span);
                var right = Math.Min(1, (b.End - dayStart) / (double)span);
                placed.Add(new TimelineBar(b.Id, b.Kind, b.Start, b.End, left, Math.Max(0, right - left), lane,
                    b.R?.Status, b.R, conflict));
            }
            rows.Add(new TimelineRow(table.Id, table.Name, placed, Math.Max(1, laneEnds.Count), seated.Count > 0));
        }
        double? now = input.NowMs >= dayStart && input.NowMs <= dayEnd ? (input.NowMs - dayStart) / (double)span : null;
        return new ReservationTimelineModel(dayStart, dayEnd, hours, rows, now, shown.Count);
    }

    /// <summary>Начало слота под долей ширины дня, вниз к 15 минутам.</summary>
    public static long SlotStart(ReservationTimelineModel tl, double fraction)
    {
        var ms = tl.DayStartMs + (long)(Math.Clamp(fraction, 0, 1) * (tl.DayEndMs - tl.DayStartMs));
        return ms - (ms - tl.DayStartMs) % (SlotMinutes * 60_000L);
    }

    /// <summary>Слот быстрой брони: ближайший следующий 15-минутный слот после «сейчас», если день идёт; иначе начало дня.</summary>
    public static long DefaultSlot(ReservationTimelineModel tl, long nowMs)
    {
        if (nowMs < tl.DayStartMs || nowMs >= tl.DayEndMs) return tl.DayStartMs;
        var step = SlotMinutes * 60_000L;
        var next = tl.DayStartMs + ((nowMs - tl.DayStartMs) / step + 1) * step;
        return Math.Min(next, tl.DayEndMs - step);
    }
}
