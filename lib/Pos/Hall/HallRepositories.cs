using Garvora.Auth;
using Garvora.Sync;
using Garvora.Orders.Hall;

namespace Garvora.Pos.Hall;

/// <summary>Схема залов точки: users/{owner}/locations/{loc}/floor-plan.json.</summary>
public sealed class FloorPlanRepository(IS3Storing storage, SessionManager sessions)
{
    private readonly HallDocs _docs = new(storage, sessions);

    public Task<LocationFloorPlan> FetchFloorPlanAsync(string locationId, CancellationToken ct) =>
        _docs.ReadAsync($"locations/{locationId}/floor-plan.json", () => new LocationFloorPlan(), ct);

    /// <summary>Официанты, закреплённые за столами: locations/{loc}/table-waiters.json.</summary>
    public Task<TableWaitersFile> FetchWaitersAsync(string locationId, CancellationToken ct) =>
        _docs.ReadAsync($"locations/{locationId}/table-waiters.json", () => new TableWaitersFile(), ct);

    /// <summary>Ручные статусы столов (уборка): locations/{loc}/table-status.json.</summary>
    public Task<TableStatusDoc> FetchTableStatusAsync(string locationId, CancellationToken ct) =>
        _docs.ReadAsync($"locations/{locationId}/table-status.json", () => new TableStatusDoc(), ct);
}

/// <summary>Коды столов владельца: users/{owner}/tables.json ({"tables": [...]}).</summary>
public sealed class TablesRepository(IS3Storing storage, SessionManager sessions)
{
    private readonly HallDocs _docs = new(storage, sessions);

    private sealed record TablesFile(IReadOnlyList<TableCode>? Tables);

    /// <summary>Столы точки; null — всех точек владельца.</summary>
    public async Task<IReadOnlyList<TableCode>> FetchTableCodesAsync(string? locationId, CancellationToken ct)
    {
        var file = await _docs.ReadAsync("tables.json", () => new TablesFile([]), ct);
        return (file.Tables ?? []).Where(t => locationId is null || t.LocationId == locationId).ToList();
    }
}

/// <summary>Ручные статусы столов точки (уборка, грязный стол): users/{owner}/locations/{loc}/table-status.json.</summary>
public sealed record TableStatusDoc
{
    /// <summary>Код стола → "dirty" или "cleaning".</summary>
    public IReadOnlyDictionary<string, string> Tables { get; init; } = new Dictionary<string, string>();
}

/// <summary>
/// Брони точки: users/{owner}/locations/{loc}/reservations.json. Новая бронь получает id и время создания;
/// изменение переписывает документ с заменённой бронью.
/// </summary>
public sealed class ReservationsRepository(IS3Storing storage, SessionManager sessions)
{
    private readonly HallDocs _docs = new(storage, sessions);
    private readonly SemaphoreSlim _gate = new(1, 1);

    private sealed record ReservationsFile(IReadOnlyList<Reservation>? Reservations);

    private static string PathOf(string locationId) => $"locations/{locationId}/reservations.json";

    public async Task<IReadOnlyList<Reservation>> FetchReservationsAsync(string locationId, CancellationToken ct) =>
        (await _docs.ReadAsync(PathOf(locationId), () => new ReservationsFile([]), ct)).Reservations ?? [];

    public async Task<Reservation> CreateAsync(string locationId, NewReservationInput input, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow.ToString("O");
        var created = new Reservation
        {
            Id = Guid.NewGuid().ToString("N"),
            LocationId = locationId,
            Start = input.Start,
            DurationMinutes = input.DurationMinutes,
            PartySize = input.PartySize,
            Name = input.Name,
            Phone = input.Phone,
            Comment = input.Comment,
            CodeId = input.CodeId,
            TableLabel = input.CodeName,
            Status = "pending",
            Source = "admin",
            CreatedAt = now,
            UpdatedAt = now,
        };
        await ChangeAsync(locationId, list => [.. list, created], ct);
        return created;
    }

    /// <summary>Заменяет бронь с тем же id (время изменения ставится здесь); ответ — записанная бронь.</summary>
    public async Task<Reservation> UpdateAsync(Reservation changed, CancellationToken ct)
    {
        var saved = changed with { UpdatedAt = DateTimeOffset.UtcNow.ToString("O") };
        await ChangeAsync(changed.LocationId, list =>
            list.Any(r => r.Id == saved.Id)
                ? list.Select(r => r.Id == saved.Id ? saved : r).ToList()
                : throw new KeyNotFoundException(saved.Id), ct);
        return saved;
    }

    private async Task ChangeAsync(string locationId, Func<IReadOnlyList<Reservation>, IReadOnlyList<Reservation>> change, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var list = await FetchReservationsAsync(locationId, ct);
            await _docs.WriteAsync(PathOf(locationId), new ReservationsFile(change(list)), ct);
        }
        finally
        {
            _gate.Release();
        }
    }
}
