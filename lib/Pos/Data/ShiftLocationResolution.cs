using Garvora.Core.Models;

namespace Garvora.Pos.Data;

/// <summary>
/// На какой точке работает касса: точка начатого заказа, затем выбранная на кассе (pos-prefs.json), затем
/// фильтр монитора заказов; одна точка у владельца — она. Иначе точку надо выбрать (или точек нет).
/// </summary>
public abstract record ShiftLocationResolution
{
    public sealed record Resolved(LocationInfo Location) : ShiftLocationResolution;

    public sealed record NeedsChoice(IReadOnlyList<LocationInfo> Choices) : ShiftLocationResolution;

    public sealed record NoLocations : ShiftLocationResolution;

    public static ShiftLocationResolution Resolve(string? takingLocationId, string? shiftLocationId, string? locationFilter, IReadOnlyList<LocationInfo> all)
    {
        foreach (var id in new[] { takingLocationId, shiftLocationId, locationFilter })
        {
            if (id is not null && all.FirstOrDefault(l => l.Id == id) is { } found)
            {
                return new Resolved(found);
            }
        }
        return all.Count switch
        {
            0 => new NoLocations(),
            1 => new Resolved(all[0]),
            _ => new NeedsChoice(all),
        };
    }
}
