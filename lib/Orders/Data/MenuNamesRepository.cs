/*
 * Builds id-to-name lookups for menu items and their variants and add-ons across several
 * locations. LoadAsync reads each location's menu.json through CanonRead, parses it with
 * CdnMenu.Parse, and merges the names into two ordinal dictionaries. If no owner is signed in, it
 * returns the shared empty lookup.
 */
using Garvora.Auth;
using Garvora.Orders.Hall;
using Garvora.Pos.Data;
using Garvora.Sync;

namespace Garvora.Orders.Data;

/// <summary>Названия позиций и вариантов/добавок меню по id (для заказов, где записаны только id).</summary>
public sealed record MenuNames(IReadOnlyDictionary<string, string> Items, IReadOnlyDictionary<string, string> Options)
{
    public static readonly MenuNames Empty = new(new Dictionary<string, string>(), new Dictionary<string, string>());
}

/// <summary>Названия из меню точек (users/{владелец}/locations/{точка}/menu.json, через машинную копию).</summary>
public sealed class MenuNamesRepository(IS3Storing storage, SessionManager sessions)
{
    /// <summary>Названия по меню точек <paramref name="locationIds"/>; меню, которое не прочиталось, пропускается.</summary>
    public async Task<MenuNames> LoadAsync(IEnumerable<string> locationIds, CancellationToken ct)
    {
        var owner = await sessions.CurrentOwnerIdAsync(ct);
        if (owner is null) return MenuNames.Empty;
        var items = new Dictionary<string, string>(StringComparer.Ordinal);
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var loc in locationIds)
        {
            var read = await CanonRead.ReadAsync(storage, sessions.Brand.DataBucket, MenuRepository.PathOf(owner, loc), null, ct);
            // A location with no copy and no network is skipped instead of failing the load, so
            // names from the other locations still come through.
            if (read.State is CopyState.Missing or CopyState.Unavailable) continue;
            foreach (var item in CdnMenu.Parse(read.Text).Items)
            {
                // TryAdd keeps the first name seen, so when two menus share an id, the location
                // that comes earlier in locationIds wins.
                items.TryAdd(item.Id, item.Name);
                foreach (var o in item.VariantGroups.SelectMany(g => g.Variants).Concat(item.Addons))
                    options.TryAdd(o.Id, o.Name);
            }
        }
        return new MenuNames(items, options);
    }
}
