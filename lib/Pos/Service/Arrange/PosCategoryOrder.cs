using System.Text.Json.Nodes;

namespace Garvora.Pos.Service.Arrange;

/// <summary>Как двигается категория среди соседей.</summary>
public enum CategoryMoveKind { Up, Down, Top, Bottom, Index, Place }

/// <summary>
/// Одна правка порядка категорий: порядок детей одного родителя ("" — корень) или сброс всего порядка
/// (<see cref="TileOrder"/> — сброс стирает и порядок плиток).
/// </summary>
public sealed record CategoryOrderChange(string Parent, IReadOnlyList<string> Ids, bool Reset, bool TileOrder = false)
{
    public static CategoryOrderChange Set(string parent, IReadOnlyList<string> ids) => new(parent, ids, false);

    /// <summary>Сброс всего порядка; <paramref name="publish"/> — сброс пишется в файл точки.</summary>
    public static CategoryOrderChange ResetAll(bool publish) => new("", [], true, publish);

    internal JsonObject ToJson() => new()
    {
        ["parent"] = Parent,
        ["ids"] = new JsonArray(Ids.Select(i => (JsonNode)i).ToArray()),
        ["reset"] = Reset,
        ["tileOrder"] = TileOrder,
    };

    internal static CategoryOrderChange? FromJson(JsonNode? n) =>
        n is JsonObject o && o["parent"]?.GetValue<string>() is { } p
            ? new(p, PosCategoryOrder.Ids(o["ids"]), o["reset"]?.GetValue<bool>() == true, o["tileOrder"]?.GetValue<bool>() == true)
            : null;
}

/// <summary>
/// Порядок категорий: id родителя ("" — корень) → id детей по порядку. Слои порядка (точки, места, своего
/// устройства) накладываются: верхний слой решает за родителя, которого он называет.
/// </summary>
public static class PosCategoryOrder
{
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> None { get; } =
        new Dictionary<string, IReadOnlyList<string>>();

    internal static IReadOnlyList<string> Ids(JsonNode? n) =>
        n is JsonArray a ? a.Select(x => x is JsonValue v && v.TryGetValue(out string? s) ? s : null).OfType<string>().ToList() : [];

    /// <summary>Порядок из узла JSON {"родитель": ["id", …]}; не объект — пустой порядок.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> Read(JsonNode? node)
    {
        if (node is not JsonObject o) return None;
        var order = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        foreach (var (parent, kids) in o) order[parent] = Ids(kids);
        return order;
    }

    public static JsonObject Write(IReadOnlyDictionary<string, IReadOnlyList<string>> order)
    {
        var o = new JsonObject();
        foreach (var (parent, ids) in order) o[parent] = new JsonArray(ids.Select(i => (JsonNode)i).ToArray());
        return o;
    }

    /// <summary>Порядок с новыми детьми одного родителя.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> SetParent(
        IReadOnlyDictionary<string, IReadOnlyList<string>> order, string parent, IReadOnlyList<string> ids) =>
        new Dictionary<string, IReadOnlyList<string>>(order, StringComparer.Ordinal) { [parent] = ids };

    /// <summary>
    /// Слои снизу вверх: порядок точки, порядок места и своё устройство (если оно не публикует). Пустые слои
    /// отбрасываются.
    /// </summary>
    public static IReadOnlyList<IReadOnlyDictionary<string, IReadOnlyList<string>>> Layers(
        IReadOnlyDictionary<string, IReadOnlyList<string>> point,
        IReadOnlyDictionary<string, IReadOnlyList<string>> place,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? own, bool publish)
    {
        var layers = new List<IReadOnlyDictionary<string, IReadOnlyList<string>>> { point, place };
        if (!publish && own is not null) layers.Add(own);
        return layers.Where(l => l.Count > 0).ToList();
    }

    public static bool AnyLayer(IReadOnlyList<IReadOnlyDictionary<string, IReadOnlyList<string>>>? layers) =>
        layers is { Count: > 0 } && layers.Any(l => l.Count > 0);

    /// <summary>
    /// Соседи после хода <paramref name="id"/>; null — его нет среди соседей. <paramref name="index"/> — место
    /// для <see cref="CategoryMoveKind.Index"/>/<see cref="CategoryMoveKind.Place"/>.
    /// </summary>
    public static IReadOnlyList<string>? Move(IReadOnlyList<string> siblings, string id, CategoryMoveKind kind, int index = 0)
    {
        var at = siblings.ToList().IndexOf(id);
        if (at < 0) return null;
        var list = siblings.ToList();
        list.RemoveAt(at);
        var to = kind switch
        {
            CategoryMoveKind.Up => at - 1,
            CategoryMoveKind.Down => at + 1,
            CategoryMoveKind.Top => 0,
            CategoryMoveKind.Bottom => list.Count,
            _ => index,
        };
        list.Insert(Math.Clamp(to, 0, list.Count), id);
        return list;
    }
}
