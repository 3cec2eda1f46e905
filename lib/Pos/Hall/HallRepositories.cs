/*
 * Reads whole hall documents of the signed-in owner through HallDocs, which keys them under
 * users/{owner}/ and yields an empty default when a document is absent. FloorPlanRepository reads
 * three documents per location, and TablesRepository reads the single owner-wide tables list and
 * filters it.
 */
using Garvora.Auth;
using Garvora.Sync;
using Garvora.Orders.Hall;

namespace Garvora.Pos.Hall;

/// <summary>Схема залов точки: users/{owner}/locations/{loc}/floor-plan.json.</summary>
public sealed class FloorPlanRepository(IS3Storing storage, SessionManager sessions)
{
    /// <summary>
    /// Holds no state beyond the storage and sessions, so each repository can build its own.
    /// </summary>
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

    /// <summary>
    /// A document without a tables key deserializes with Tables null, and the fetch treats that as
    /// empty.
    /// </summary>
    private sealed record TablesFile(IReadOnlyList<TableCode>? Tables);

    /// <summary>Столы точки; null — всех точек владельца.</summary>
    public async Task<IReadOnlyList<TableCode>> FetchTableCodesAsync(string? locationId, CancellationToken ct)
    {
        var file = await _docs.ReadAsync("tables.json", () => new TablesFile([]), ct);
        // Matching is exact: for tables with locations "a", "b" and "", a filter of "a" returns
        // one table and null returns all three.
        return (file.Tables ?? []).Where(t => locationId is null || t.LocationId == locationId).ToList();
    }
}

/// <summary>Ручные статусы столов точки (уборка, грязный стол): users/{owner}/locations/{loc}/table-status.json.</summary>
public sealed record TableStatusDoc
{
    /// <summary>Код стола → "dirty" или "cleaning".</summary>
    public IReadOnlyDictionary<string, string> Tables { get; init; } = new Dictionary<string, string>();
}

