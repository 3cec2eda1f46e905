using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Orders.Hall;

/// <summary>
/// Меню точки, как оно лежит в хранилище (menu.json): категории, группы модификаторов и товары.
/// Товары раскладываются по своим категориям, группы модификаторов — по товарам, которые их называют.
/// </summary>
public sealed record CdnMenu
{
    public IReadOnlyList<CdnCategory> Categories { get; init; } = [];

    /// <summary>Все товары меню, по одному разу, в порядке файла.</summary>
    public IReadOnlyList<CdnMenuItem> Items { get; init; } = [];

    public CdnMenuItem? Item(string id) => Items.FirstOrDefault(i => i.Id == id);

    /// <summary>До какого момента меню верно (смена периода меню по расписанию); null — без срока.</summary>
    public DateTimeOffset? FreshUntil { get; init; }

    /// <summary>Разбирает menu.json. Товар без своей категории в файле попадает в категорию, которую он называет,
    /// только если она есть; иначе он остаётся лишь в <see cref="Items"/>.</summary>
    public static CdnMenu Parse(string json)
    {
        var root = JsonNode.Parse(json)?.AsObject() ?? throw new JsonException("menu.json: не объект");
        var groups = (root["modifierGroups"]?.AsArray() ?? [])
            .Where(n => n is JsonObject)
            .Select(n => CdnModifierGroup.From(n!.AsObject()))
            .ToDictionary(g => g.Id, StringComparer.Ordinal);
        var items = (root["items"]?.AsArray() ?? [])
            .Where(n => n is JsonObject)
            .Select(n => CdnMenuItem.From(n!.AsObject(), groups))
            .ToList();
        var categories = (root["categories"]?.AsArray() ?? [])
            .Where(n => n is JsonObject)
            .Select(n =>
            {
                var o = n!.AsObject();
                var id = Str(o, "id") ?? "";
                return new CdnCategory
                {
                    Id = id,
                    Name = Str(o, "name") ?? id,
                    ParentId = Str(o, "parentId") is { Length: > 0 } parent ? parent : null,
                    Items = items.Where(i => i.CategoryId == id).ToList(),
                };
            })
            .ToList();
        return new CdnMenu { Categories = categories, Items = items };
    }

    internal static string? Str(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    internal static double Num(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<double>(out var d) ? d : 0;

    internal static bool Flag(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    internal static DateTimeOffset? Time(JsonObject o, string key) =>
        Str(o, key) is { } s && DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var t) ? t : null;
}
