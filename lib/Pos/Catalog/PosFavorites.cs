using Garvora.Orders.Hall;
using Garvora.Pos.Controller;

namespace Garvora.Pos.Catalog;

/// <summary>
/// Позиция быстрого меню или док избранного: товар как есть или плитка (товар с заранее выбранным). <see cref="Key"/> —
/// id товара или "qt-" и id плитки; <see cref="Available"/> — можно продать сейчас (товар не в стоп-листе, выбранные
/// плиткой варианты и опции есть в меню и не остановлены).
/// </summary>
public sealed record PosFavoriteItem(string Key, CdnMenuItem Item, PosQuickTile? Tile, string Title, string Subtitle, bool Available)
{
    public string? TileId => Tile?.Id;
}

/// <summary>Избранное экрана: быстрое меню по вкладкам и док избранного.</summary>
public static class PosFavorites
{
    /// <summary>Блок экрана показан по профилю точки (скрытый профилем — нет).</summary>
    public static bool BlockShown(PosViewSettings view, string block) => view.Screen.Shows(block);

    /// <summary>Товар меню по id (первый, если товар стоит в нескольких категориях).</summary>
    public static Func<string, CdnMenuItem?> Resolver(IReadOnlyList<CdnCategory> categories)
    {
        var byId = new Dictionary<string, CdnMenuItem>(StringComparer.Ordinal);
        foreach (var item in categories.SelectMany(c => c.Items)) byId.TryAdd(item.Id, item);
        return id => byId.GetValueOrDefault(id);
    }

    /// <summary>Позиции вкладки по её строкам: товары и плитки ("qt:id"); чего нет в меню — пропускается.</summary>
    public static IReadOnlyList<PosFavoriteItem> Entries(IReadOnlyList<string> rows, Func<string, CdnMenuItem?> resolve,
        IReadOnlyDictionary<string, PosQuickTile> tiles, IReadOnlyDictionary<string, string> names, DateTimeOffset now)
    {
        var list = new List<PosFavoriteItem>();
        foreach (var row in rows)
        {
            if (PosQuickTiles.IdOf(row) is { } tileId)
            {
                if (tiles.GetValueOrDefault(tileId) is not { } tile || resolve(tile.ItemId) is not { } tileItem) continue;
                var title = PosQuickTiles.Title(tile, tileItem.Name, names);
                var subtitle = tile.Summary.Length > 0 && !title.Contains(tile.Summary, StringComparison.Ordinal) ? tile.Summary : "";
                list.Add(new PosFavoriteItem("qt-" + tileId, tileItem, tile, title, subtitle, !tileItem.Stoplist && ChoicesOn(tileItem, tile, now)));
            }
            else if (resolve(row) is { } item && list.All(f => f.Key != item.Id))
                list.Add(new PosFavoriteItem(item.Id, item, null, item.Name, "", !item.Stoplist));
        }
        return list;
    }

    /// <summary>Выбранное плиткой всё ещё есть в товаре и не остановлено.</summary>
    private static bool ChoicesOn(CdnMenuItem item, PosQuickTile tile, DateTimeOffset now)
    {
        bool On(CdnOption? o) => o is not null && !(o.StoppedUntil is { } until && until > now);
        return tile.Variants.All(v => On(item.VariantGroups.FirstOrDefault(g => g.Id == v.Key)?.Variants.FirstOrDefault(o => o.Id == v.Value)))
            && tile.Addons.All(a => On(item.Addons.FirstOrDefault(o => o.Id == a)))
            && tile.Modifiers.All(m => m.Value.All(id => On(item.Modifiers.FirstOrDefault(g => g.Id == m.Key)?.Options.FirstOrDefault(o => o.Id == id))));
    }

    /// <summary>Док избранного: до <paramref name="max"/> позиций первой вкладки, где они есть; (-1, пусто) — ни в одной.</summary>
    public static (int Tab, IReadOnlyList<PosFavoriteItem> Items) Dock(IReadOnlyList<IReadOnlyList<string>> tabs,
        Func<string, CdnMenuItem?> resolve, int max, IReadOnlyDictionary<string, PosQuickTile> tiles, IReadOnlyDictionary<string, string> names)
    {
        for (var i = 0; i < tabs.Count; i++)
        {
            var items = Entries(tabs[i], resolve, tiles, names, DateTimeOffset.UtcNow);
            if (items.Count > 0) return (i, items.Take(max).ToList());
        }
        return (-1, []);
    }
}
