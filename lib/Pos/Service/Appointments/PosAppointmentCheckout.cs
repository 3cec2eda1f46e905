using System.Globalization;
using Garvora.Core.Models;
using Garvora.Orders.Hall;

namespace Garvora.Pos.Service.Appointments;

/// <summary>Услуга записи в меню точки: позиция, её название и цена.</summary>
public sealed record VisitCatalogHit(string Id, string Name, double Price);

/// <summary>Строка списка записей на сегодня.</summary>
public sealed record AppointmentRow(string Id, DateTimeOffset Start, string Name, string? Phone, string? Service, string? Provider, bool Done);

/// <summary>Что вышло при открытии визита в кассе.</summary>
public enum VisitOpenOutcome
{
    Opened,
    /// <summary>Запись не на услугу, отменена или гость не пришёл.</summary>
    NotBillable,
    AlreadyPaid,
    /// <summary>Услуги записи нет в меню точки.</summary>
    NotFound,
    /// <summary>Сначала нужна предоплата (на сайте).</summary>
    NeedsDeposit,
    Failed,
}

public sealed record VisitOpenResult(VisitOpenOutcome Outcome, long DepositMinor = 0);

/// <summary>Визит, открытый в чеке: запись, гость и сотрудник.</summary>
public sealed record AppointmentVisit(string ReservationId, string LocationId, string GuestName, string? Phone, string? ProviderSub, string LineId);

/// <summary>Правила расчёта по записи: часовой пояс точки, записи на сегодня, поиск, услуги сотрудника.</summary>
public static class PosAppointmentCheckout
{
    /// <summary>Точка работает по записи (красота, услуги по записи), а не по столам.</summary>
    public static bool IsAppointmentVertical(string? businessType) => businessType is "beauty" or "booking_services";

    /// <summary>Часовой пояс точки; неизвестный или пустой — пояс кассы.</summary>
    public static TimeZoneInfo Zone(string? timezone)
    {
        if (string.IsNullOrWhiteSpace(timezone)) return TimeZoneInfo.Local;
        try { return TimeZoneInfo.FindSystemTimeZoneById(timezone); }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { return TimeZoneInfo.Local; }
    }

    /// <summary>Время начала в поясе точки, «ЧЧ:ММ».</summary>
    public static string Time(DateTimeOffset start, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTime(start, zone).ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>Услуги сотрудника записи; без сотрудника — ни одной.</summary>
    public static IReadOnlyList<ProviderOffering> Offerings(EmployeeEntry? provider) => provider?.Offerings ?? [];

    /// <summary>
    /// Записи на услуги сегодняшнего дня (в поясе точки), живые или уже оплаченные, по времени начала.
    /// </summary>
    public static IReadOnlyList<AppointmentRow> TodaysRows(IReadOnlyList<Reservation> list, DateTimeOffset now, TimeZoneInfo zone,
        Func<string, string?> serviceName, Func<string, string?> providerName)
    {
        var today = TimeZoneInfo.ConvertTime(now, zone).Date;
        var rows = new List<AppointmentRow>();
        foreach (var r in list)
        {
            if (string.IsNullOrEmpty(r.ServiceId) && string.IsNullOrEmpty(r.ResourceId)) continue;
            if (!DateTimeOffset.TryParse(r.Start, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var start)) continue;
            if (TimeZoneInfo.ConvertTime(start, zone).Date != today) continue;
            var done = Done(r);
            if (!r.IsLive && !done) continue;
            rows.Add(new AppointmentRow(r.Id, start, r.Name, r.Phone,
                string.IsNullOrEmpty(r.ServiceId) ? null : serviceName(r.ServiceId),
                string.IsNullOrEmpty(r.ResourceId) ? null : providerName(r.ResourceId), done));
        }
        return rows.OrderBy(x => x.Start).ToList();
    }

    /// <summary>Поиск по имени, телефону (цифрам), услуге или сотруднику; пустой запрос — все строки.</summary>
    public static IReadOnlyList<AppointmentRow> Filter(IReadOnlyList<AppointmentRow> rows, string? query)
    {
        var q = (query ?? "").Trim();
        if (q.Length == 0) return rows;
        var digits = new string(q.Where(char.IsDigit).ToArray());
        return rows.Where(r =>
            r.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
            || (r.Service?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
            || (r.Provider?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
            || (digits.Length > 0 && r.Phone is { } p && new string(p.Where(char.IsDigit).ToArray()).Contains(digits, StringComparison.Ordinal)))
            .ToList();
    }

    /// <summary>Визит уже оплачен.</summary>
    public static bool Done(Reservation r) => r.PaidOrderId is { Length: > 0 } || r.Status == "completed";

    /// <summary>
    /// Решение по записи до открытия чека: не услуга/отменена — не в чек, оплачена — уже оплачено,
    /// неоплаченная предоплата — сначала предоплата, услуги нет в меню — не найдено.
    /// </summary>
    public static VisitOpenResult Check(Reservation r, Func<string, VisitCatalogHit?> catalog)
    {
        if (string.IsNullOrEmpty(r.ServiceId) || r.Status is "cancelled" or "no-show") return new(VisitOpenOutcome.NotBillable);
        if (Done(r)) return new(VisitOpenOutcome.AlreadyPaid);
        if (r.DepositMinor > 0 && !r.DepositPaid) return new(VisitOpenOutcome.NeedsDeposit, r.DepositMinor);
        return catalog(r.ServiceId) is null ? new(VisitOpenOutcome.NotFound) : new(VisitOpenOutcome.Opened);
    }

    /// <summary>Цена услуги: цена сотрудника, если он её задал, иначе цена меню.</summary>
    public static double Price(VisitCatalogHit hit, IReadOnlyList<ProviderOffering> offerings) =>
        offerings.FirstOrDefault(o => o.ServiceId == hit.Id)?.Price is { } own && own >= 0 ? own : hit.Price;
}
