using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Core.Models;
using Garvora.Pos.Host;
using Garvora.Sync;

namespace Garvora.Orders.Data;

/// <summary>Почему у кассы нет ни одной точки.</summary>
public enum StaffLocationsEmpty
{
    /// <summary>Точки есть (или причина не известна).</summary>
    None,
    /// <summary>Сотруднику не назначена ни одна точка владельца.</summary>
    NoAssignedLocations,
    /// <summary>Точки не прочитались: ни облака, ни копии.</summary>
    LocationsFailed,
}

/// <summary>
/// Точки владельца (users/{владелец}/locations.json в бакете данных, через машинную копию), которые видит вошедший
/// сотрудник: его назначенные точки (<c>staffScope</c>), а null — все.
/// </summary>
public sealed class LocationsRepository(IS3Storing storage, SessionManager sessions,
    Func<CancellationToken, Task<IReadOnlyList<string>?>> staffScope)
{
    private bool _failed;
    private bool _scoped;

    public static string PathOf(string ownerId) => $"users/{ownerId}/locations.json";

    public async Task<IReadOnlyList<LocationInfo>> FetchAsync(CancellationToken ct)
    {
        try
        {
            var owner = await sessions.CurrentOwnerIdAsync(ct) ?? throw new InvalidOperationException("нет входа");
            var read = await CanonRead.ReadAsync(storage, sessions.Brand.DataBucket, PathOf(owner), null, ct);
            if (read.State == CopyState.Unavailable)
            {
                throw new IOException("точки: ни сети, ни копии", read.Error);
            }
            var all = read.State == CopyState.Missing
                ? []
                : (JsonNode.Parse(read.Text)?["locations"] as JsonArray ?? []).OfType<JsonObject>().Select(OrdersApi.LocationOf).ToList();
            var scope = await staffScope(ct);
            _scoped = scope is not null;
            _failed = false;
            return scope is null ? all : all.Where(l => scope.Contains(l.Id)).ToList();
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _failed = true;
            throw;
        }
    }

    /// <summary>Почему точек <paramref name="count"/> нет: последнее чтение не удалось, или сотруднику не назначено ни одной.</summary>
    public StaffLocationsEmpty EmptyReason(int count) =>
        count > 0 ? StaffLocationsEmpty.None
        : _failed ? StaffLocationsEmpty.LocationsFailed
        : _scoped ? StaffLocationsEmpty.NoAssignedLocations
        : StaffLocationsEmpty.None;
}
