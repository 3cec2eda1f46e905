namespace Garvora.Orders.Hall;

/// <summary>
/// Бронь стола. Статусы: "pending" → "confirmed" → "seated" → "completed"; "no-show" и "cancelled" — конечные.
/// Источник — "admin" (внесена персоналом) или "guest" (гость сам, с сайта).
/// </summary>
public sealed record Reservation
{
    public string Id { get; init; } = "";
    public string LocationId { get; init; } = "";
    /// <summary>Начало, ISO 8601 UTC.</summary>
    public string Start { get; init; } = "";
    public int DurationMinutes { get; init; } = 120;
    public int PartySize { get; init; } = 2;
    public string Name { get; init; } = "";
    public string? Phone { get; init; }
    public string? Comment { get; init; }
    public string Status { get; init; } = "pending";
    public string Source { get; init; } = "admin";
    public string? CodeId { get; init; }
    public string? TableLabel { get; init; }
    public string? CreatedAt { get; init; }
    public string? UpdatedAt { get; init; }
    /// <summary>Предзаказ к брони (заказ, который уходит на кухню, когда гости сели); null — нет.</summary>
    public string? PreorderOrderId { get; init; }
    /// <summary>Запись на услугу: сотрудник (Sub), к которому записан гость; null — бронь стола.</summary>
    public string? ResourceId { get; init; }
    /// <summary>Услуга записи — id позиции меню.</summary>
    public string? ServiceId { get; init; }
    /// <summary>Предоплата записи в копейках (центах); 0 — без предоплаты.</summary>
    public long DepositMinor { get; init; }
    public bool DepositPaid { get; init; }
    /// <summary>Визит оплачен этим заказом.</summary>
    public string? PaidOrderId { get; init; }

    /// <summary>Бронь ещё занимает стол: не завершена, не отменена, гость не пропал.</summary>
    public bool IsLive => Status is "pending" or "confirmed" or "seated";
}

/// <summary>Новая бронь из формы: начало ISO UTC, длительность в минутах, гости, имя и необязательные поля.</summary>
public sealed record NewReservationInput(string Start, int DurationMinutes, int PartySize, string Name,
    string? Phone, string? Comment, string? CodeId = null, string? CodeName = null);

/// <summary>Статус стола в панели зала.</summary>
public enum TableStatus
{
    Free,
    Occupied,
    Reserved,
    Called,
}

/// <summary>Статус одного места схемы: заказ на нём или бронь, из-за которой он занят.</summary>
public sealed record TableStatusInfo(string ElementId, string CodeId, TableStatus Status, string? OrderId, string? ReservationId);

/// <summary>Официанты, закреплённые за столами точки (table-waiters.json): код стола → официант.</summary>
public sealed record TableWaitersFile
{
    public IReadOnlyDictionary<string, TableWaiter> Assignments { get; init; } = new Dictionary<string, TableWaiter>();
}

public sealed record TableWaiter(string Sub, string? Name);
