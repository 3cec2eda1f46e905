using System.Globalization;
using Garvora.Core.Models;
using Garvora.Orders.Hall;

namespace Garvora.Pos.Hall.Waitlist;

/// <summary>
/// Гость в листе ожидания. Статусы: "queued" (ждёт) → "invited" (позвали) → "seated"; "no_show" (не подошёл) и
/// "cancelled" (ушёл, убран; ClosedBy "auto" — закрыт сам в конце дня) — конечные, но их можно вернуть в очередь.
/// </summary>
public sealed record WaitlistEntry
{
    public string Id { get; init; } = "";
    /// <summary>Номер талона за день; 0 — ещё не выдан.</summary>
    public int TicketNo { get; init; }
    public string Name { get; init; } = "";
    public int PartySize { get; init; } = 2;
    public string? Phone { get; init; }
    public int QuotedWaitMin { get; init; }
    public string? Comment { get; init; }
    public string Status { get; init; } = "queued";
    /// <summary>Кто закрыл: id сотрудника или "auto".</summary>
    public string? ClosedBy { get; init; }
    public string? CodeId { get; init; }
    public string? TableLabel { get; init; }
    /// <summary>Когда встал в очередь (ISO UTC); от этого считается ожидание.</summary>
    public string CreatedAt { get; init; } = "";
    public string? InvitedAt { get; init; }
    public string? ClosedAt { get; init; }
}

/// <summary>Настройки листа: сколько минут ждать приглашённого и сколько обычно сидят за столом.</summary>
public sealed record WaitlistSettings
{
    public int NoShowMin { get; init; } = 10;
    public int DefaultTurnMin { get; init; } = 90;
}

/// <summary>Лист ожидания точки (waitlist.json).</summary>
public sealed record WaitlistFile
{
    public IReadOnlyList<WaitlistEntry> Entries { get; init; } = [];
    public WaitlistSettings Settings { get; init; } = new();
}

/// <summary>Свободный стол, куда можно посадить гостей; Seats 0 — вместимость неизвестна.</summary>
public sealed record WaitlistFreeTable(string CodeId, string Label, int Seats);

public static class WaitlistStatus
{
    public static bool IsActive(string status) => status is "queued" or "invited";
}

/// <summary>Время в документах листа.</summary>
public static class WaitlistCodec
{
    public static long? Ms(string? iso) => HallLogic.ParseIsoMillis(iso);

    public static string Iso(long ms) =>
        DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
}

/// <summary>Правила листа ожидания: очередь и история, ожидание и неявка, свободные столы и какой предложить.</summary>
public static class WaitlistLogic
{
    /// <summary>Ждущие по порядку: талон, затем время постановки.</summary>
    public static IReadOnlyList<WaitlistEntry> Active(IReadOnlyList<WaitlistEntry> entries) =>
        entries.Where(e => WaitlistStatus.IsActive(e.Status))
            .OrderBy(e => WaitlistCodec.Ms(e.CreatedAt) ?? long.MaxValue).ThenBy(e => e.TicketNo).ToList();

    /// <summary>Закрытые, последние сверху.</summary>
    public static IReadOnlyList<WaitlistEntry> History(IReadOnlyList<WaitlistEntry> entries) =>
        entries.Where(e => !WaitlistStatus.IsActive(e.Status))
            .OrderByDescending(e => WaitlistCodec.Ms(e.ClosedAt ?? e.CreatedAt) ?? 0).ToList();

    /// <summary>Полных минут в очереди.</summary>
    public static int WaitedMinutes(WaitlistEntry e, long now) =>
        WaitlistCodec.Ms(e.CreatedAt) is { } at ? (int)Math.Max(0, (now - at) / 60_000) : 0;

    /// <summary>
    /// Сколько минут ещё ждать приглашённого до неявки (вверх до целой минуты; 0 и меньше — пора отмечать).
    /// null — гость не приглашён или срок неявки не задан.
    /// </summary>
    public static int? NoShowMinutesLeft(WaitlistEntry e, long now, int noShowMin)
    {
        if (e.Status != "invited" || noShowMin <= 0 || WaitlistCodec.Ms(e.InvitedAt) is not { } invited) return null;
        var leftMs = invited + noShowMin * 60_000L - now;
        return (int)Math.Ceiling(leftMs / 60_000.0);
    }

    /// <summary>
    /// Свободные столы точки: нет открытого заказа, нет брони, которая держит стол прямо сейчас, стол не грязный и
    /// не на уборке. Вместимость — из кода стола, иначе из места на схеме. По подписи.
    /// </summary>
    public static IReadOnlyList<WaitlistFreeTable> FreeTables(LocationFloorPlan? floorplan, IEnumerable<OrderSummary> openOrders,
        IEnumerable<Reservation> reservations, IReadOnlyList<TableCode> codes, TableStatusDoc? statuses, long now)
    {
        var busy = openOrders.Where(o => !string.IsNullOrEmpty(o.QrCode)).Select(o => o.QrCode!).ToHashSet();
        var held = reservations.Where(r => !string.IsNullOrEmpty(r.CodeId) && r.IsLive
                                           && HallLogic.ParseIsoMillis(r.Start) is { } s && s <= now
                                           && now < s + r.DurationMinutes * 60_000L)
            .Select(r => r.CodeId!).ToHashSet();
        var places = (floorplan?.Halls ?? []).SelectMany(h => h.Elements).Where(e => e.IsBoundPlace).ToList();
        var tables = codes.Count > 0
            ? codes.Select(c => new WaitlistFreeTable(c.Id, c.Name, c.Seats > 0 ? c.Seats : places.FirstOrDefault(p => p.CodeId == c.Id)?.Seats ?? 0))
            : places.Select(p => new WaitlistFreeTable(p.CodeId!, p.Label ?? p.CodeId!, p.Seats)).DistinctBy(t => t.CodeId);
        return tables.Where(t => !busy.Contains(t.CodeId) && !held.Contains(t.CodeId)
                                 && statuses?.Tables.GetValueOrDefault(t.CodeId) is not ("dirty" or "cleaning"))
            .OrderBy(t => t.Label, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>
    /// Столы, бронь которых начнётся раньше, чем гости, посаженные сейчас, успеют поесть (за <paramref name="turnMin"/>
    /// минут): код стола → ближайшая такая бронь.
    /// </summary>
    public static IReadOnlyDictionary<string, Reservation> SoonReserved(IEnumerable<Reservation> reservations, int turnMin, long now) =>
        reservations.Where(r => !string.IsNullOrEmpty(r.CodeId) && r.Status is "pending" or "confirmed"
                                && HallLogic.ParseIsoMillis(r.Start) is { } s && s > now && s - now < turnMin * 60_000L)
            .GroupBy(r => r.CodeId!)
            .ToDictionary(g => g.Key, g => g.MinBy(r => HallLogic.ParseIsoMillis(r.Start))!);

    /// <summary>
    /// Предложение: самый маленький свободный стол, за который гости помещаются, и без скорой брони; при равной
    /// вместимости — первый по подписи. Нет такого — стол со скорой бронью, тоже самый маленький. Столы без
    /// известной вместимости не предлагаются.
    /// </summary>
    public static WaitlistFreeTable? SuggestTable(IReadOnlyList<WaitlistFreeTable> free, int partySize,
        IReadOnlyDictionary<string, Reservation> soon)
    {
        var fits = free.Where(t => t.Seats > 0 && t.Seats >= partySize).OrderBy(t => t.Seats).ToList();
        return fits.FirstOrDefault(t => !soon.ContainsKey(t.CodeId)) ?? fits.FirstOrDefault();
    }

    /// <summary>Возврат в очередь: приглашённый, неявка и ушедший снова ждут, с конца очереди; стол и закрытие снимаются.</summary>
    public static WaitlistEntry Requeue(WaitlistEntry e, long now) => e with
    {
        Status = "queued",
        CreatedAt = WaitlistCodec.Iso(now),
        InvitedAt = null,
        ClosedAt = null,
        ClosedBy = null,
        CodeId = null,
        TableLabel = null,
    };

    public static bool CanRequeue(WaitlistEntry e) => e.Status is "invited" or "no_show" or "cancelled";

    /// <summary>Следующий номер талона за день точки.</summary>
    public static int NextTicket(IReadOnlyList<WaitlistEntry> entries, string today, TimeZoneInfo zone) =>
        entries.Where(e => WaitlistCodec.Ms(e.CreatedAt) is { } at
                           && TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(at), zone).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) == today)
            .Select(e => e.TicketNo).DefaultIfEmpty(0).Max() + 1;
}
