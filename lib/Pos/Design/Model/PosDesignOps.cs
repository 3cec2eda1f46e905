/*
 * Applies one edit step to a layout part as a whole: Apply clones the part, ApplyTo picks the step
 * by its "op" string and changes the clone's "design" object, and the clone replaces the part only
 * when no refusal code comes back. Most steps first check the id with Known, which accepts ids in
 * a zone, own buttons and catalog elements. Zone changes go through Place, which takes the id out
 * of the first zone holding it before inserting it. Id lists are always rewritten as new arrays
 * through Set.
 */
using System.Text.Json.Nodes;

namespace Garvora.Pos.Design.Model;

/// <summary>
/// Применение шага правки к части раскладки (<c>{"design": {...}}</c>). Шаг либо меняет часть
/// целиком, либо отклоняется с кодом и часть остаётся прежней.
/// </summary>
public static class PosDesignOps
{
    /// Элементы, без которых касса не работает: их нельзя скрыть или убрать.
    public static readonly IReadOnlySet<string> Required = new HashSet<string>(StringComparer.Ordinal) { "pay" };

    /// <summary>
    /// Sizes accepted by "resize"; ButtonDip gives "icon", "sm" and "lg" their own heights, and
    /// "md" falls to its 48 dip default.
    /// </summary>
    public static readonly IReadOnlyList<string> Sizes = ["icon", "sm", "md", "lg"];

    /// Предел длины подписи в кодовых точках.
    public const int LabelLength = 16;

    /// Объект "design" части; создаётся, если его нет.
    public static JsonObject Design(JsonObject part) =>
        part["design"] as JsonObject ?? (JsonObject)(part["design"] = new JsonObject());

    /// <summary>
    /// Creates the zones map on demand, as Design does for "design".
    /// </summary>
    public static JsonObject Zones(JsonObject design) =>
        design["zones"] as JsonObject ?? (JsonObject)(design["zones"] = new JsonObject());

    /// Зона, где стоит элемент, или null.
    public static string? ZoneOf(JsonObject design, string id) =>
        (design["zones"] as JsonObject)?.FirstOrDefault(z => PosDesignJson.Strings(z.Value).Contains(id)).Key;

    /// <summary>
    /// Own buttons are objects under "buttons", keyed by id.
    /// </summary>
    public static bool IsButton(JsonObject design, string id) => design["buttons"]?[id] is JsonObject;

    /// Известен ли элемент части: стоит в зоне, это своя кнопка или элемент каталога (библиотека ставит его впервые).
    public static bool Known(JsonObject design, string id) =>
        ZoneOf(design, id) is not null || IsButton(design, id) || PosDesignCatalog.Element(id) is not null;

    /// Применяет шаг к копии части; при успехе копия заменяет часть. Возвращает код отказа или null.
    public static string? Apply(JsonObject part, JsonObject op)
    {
        // Steps may write into the copy before refusing; for example, addButton stores the button
        // and Place can then return "index". Working on a clone keeps the part unchanged in that
        // case.
        var work = (JsonObject)part.DeepClone();
        var err = ApplyTo(Design(work), op);
        if (err is not null) return err;
        part.Clear();
        // A JsonNode can have only one parent, so each node is detached from the copy before it is
        // attached to the part.
        foreach (var kv in work.ToList()) { work.Remove(kv.Key); part[kv.Key] = kv.Value; }
        return null;
    }

    private static string? ApplyTo(JsonObject d, JsonObject op)
    {
        var id = PosDesignJson.Str(op["id"]);
        switch (PosDesignJson.Str(op["op"]))
        {
            case "hide":
                // Hiding needs a known id; "pay" is refused as required, and a second hide of the
                // same id is refused with "hidden".
                if (id is null || !Known(d, id)) return "unknown";
                if (Required.Contains(id)) return "required";
                var hidden = List(d, "hidden");
                if (hidden.Contains(id)) return "hidden";
                hidden.Add(id);
                Set(d, "hidden", hidden);
                return null;
            case "show":
                if (id is null) return "unknown";
                var shown = List(d, "hidden");
                // "show" does no Known check and only refuses when the id is not in the hidden
                // list.
                if (!shown.Remove(id)) return "shown";
                Set(d, "hidden", shown);
                return null;
            case "move":
            {
                var zone = PosDesignJson.Str(op["zone"]);
                if (id is null || !Known(d, id)) return "unknown";
                if (zone is null) return "zone";
                // A missing index becomes int.MaxValue, which Place clamps, so the element is
                // appended.
                return Place(d, id, zone, PosDesignJson.Int(op["index"]) ?? int.MaxValue);
            }
            case "padAssign":
                if (id is null || !Known(d, id)) return "unknown";
                // The slot is the position in the functionPad list: slot 1 into ["a","b","c"]
                // gives ["a",id,"b","c"].
                return Place(d, id, "functionPad", PosDesignJson.Int(op["slot"]) ?? int.MaxValue);
            case "resize":
            {
                var size = PosDesignJson.Str(op["size"]);
                if (id is null || !Known(d, id)) return "unknown";
                if (size is null || !Sizes.Contains(size)) return "size";
                Look(d, id)["size"] = size;
                return null;
            }
            case "restore":
                // Drops every look override of the id (size, style, icon, label) at once; "noop"
                // when it has none.
                if (id is null || (d["looks"] as JsonObject)?.Remove(id) != true) return "noop";
                return null;
            case "padSwap":
            {
                var with = PosDesignJson.Str(op["with"]);
                // The partner must already sit on the pad.
                if (id is null || with is null || !Known(d, id) || ZoneOf(d, with) != "functionPad") return "unknown";
                var zones = Zones(d);
                var from = ZoneOf(d, id);
                // at stays -1 when the id is in no zone.
                var at = from is null ? -1 : PosDesignJson.Strings(zones[from]).ToList().IndexOf(id);
                var pad = PosDesignJson.Strings(zones["functionPad"]).ToList();
                var slot = pad.IndexOf(with);
                // Both are on the pad, so they exchange places: ["a","b","c"] with id "a" and with
                // "c" gives ["c","b","a"].
                if (from == "functionPad")
                {
                    pad[slot] = id;
                    pad[at] = with;
                    Set(zones, "functionPad", pad);
                    return null;
                }
                // With overwritten here, it leaves the pad; it goes back to id's old spot when id
                // came from another zone, and drops out of every zone when id was in none.
                pad[slot] = id;
                Set(zones, "functionPad", pad);
                if (from is not null)
                {
                    var back = PosDesignJson.Strings(zones[from]).ToList();
                    back[at] = with;
                    Set(zones, from, back);
                }
                return null;
            }
            case "setBlock":
            {
                var block = PosDesignJson.Str(op["block"]);
                var key = PosDesignJson.Str(op["key"]);
                if (block is null || key is null) return "unknown";
                var blocks = d["blocks"] as JsonObject ?? (JsonObject)(d["blocks"] = new JsonObject());
                var b = blocks[block] as JsonObject ?? (JsonObject)(blocks[block] = new JsonObject());
                // Block and key are not checked; the value is cloned, and a missing value stores
                // JSON null.
                b[key] = op["value"]?.DeepClone();
                return null;
            }
            case "resetBlock":
            {
                var block = PosDesignJson.Str(op["block"]);
                return block is not null && (d["blocks"] as JsonObject)?.Remove(block) == true ? null : "noop";
            }
            case "setLook":
            {
                var key = PosDesignJson.Str(op["key"]);
                if (id is null || !Known(d, id)) return "unknown";
                // Only "style" is accepted as a look key.
                if (key is not "style") return "key";
                Look(d, id)[key] = PosDesignJson.Str(op["value"]);
                return null;
            }
            case "setIcon":
                if (id is null || !Known(d, id)) return "unknown";
                Look(d, id)["icon"] = PosDesignJson.Str(op["icon"]);
                return null;
            case "setLabel":
            {
                if (id is null || !Known(d, id)) return "unknown";
                var label = PosDesignJson.Str(op["label"])?.Trim();
                // TakeCodePoints cuts to 16 code points, so any difference means the trimmed label
                // is longer; a surrogate pair counts as one.
                if (label is { Length: > 0 } && PosDesignJson.TakeCodePoints(label, LabelLength) != label) return "label-long";
                // An empty or all-space label is stored as null.
                Look(d, id)["label"] = string.IsNullOrEmpty(label) ? null : label;
                return null;
            }
            case "setPadSpan":
            {
                var span = PosDesignJson.Int(op["span"]);
                // Span is only set for ids on the pad; PosScreenDesign reads pad.span when it
                // counts cells.
                if (id is null || ZoneOf(d, id) != "functionPad") return "unknown";
                if (span is not (1 or 2)) return "span";
                var pad = d["pad"] as JsonObject ?? (JsonObject)(d["pad"] = new JsonObject());
                var spans = pad["span"] as JsonObject ?? (JsonObject)(pad["span"] = new JsonObject());
                spans[id] = span;
                return null;
            }
            case "setPad":
            {
                var pad = d["pad"] as JsonObject ?? (JsonObject)(d["pad"] = new JsonObject());
                var any = false;
                // Every field except "op" is copied into pad, including cols and rows; a step with
                // only "op" is refused as "empty".
                foreach (var kv in op.Where(kv => kv.Key != "op").ToList())
                {
                    pad[kv.Key] = kv.Value?.DeepClone();
                    any = true;
                }
                return any ? null : "empty";
            }
            case "addButton":
            {
                if (id is null || op["button"] is not JsonObject b) return "unknown";
                // Catalog ids count as known too, so a button cannot reuse one.
                if (Known(d, id)) return "exists";
                var buttons = d["buttons"] as JsonObject ?? (JsonObject)(d["buttons"] = new JsonObject());
                buttons[id] = b.DeepClone();
                // Without a zone the button is stored but not placed.
                return PosDesignJson.Str(op["zone"]) is { } z ? Place(d, id, z, PosDesignJson.Int(op["index"]) ?? int.MaxValue) : null;
            }
            case "editButton":
            {
                // The whole button object is replaced, not merged.
                if (id is null || !IsButton(d, id) || op["button"] is not JsonObject b) return "unknown";
                ((JsonObject)d["buttons"]!)[id] = b.DeepClone();
                return null;
            }
            case "removeButton":
                if (id is null || !IsButton(d, id)) return "unknown";
                ((JsonObject)d["buttons"]!).Remove(id);
                // Removal also clears the id from every zone, the hidden list and looks.
                foreach (var z in Zones(d).ToList())
                    Set(Zones(d), z.Key, PosDesignJson.Strings(z.Value).Where(x => x != id).ToList());
                Set(d, "hidden", List(d, "hidden").Where(x => x != id).ToList());
                (d["looks"] as JsonObject)?.Remove(id);
                return null;
            case "setCategoryOrder":
            {
                if (op["ids"] is not JsonArray) return "empty";
                var ids = PosDesignJson.Strings(op["ids"]);
                // Non-string entries are already skipped by Strings, so only repeated strings
                // count as duplicates.
                if (ids.Distinct(StringComparer.Ordinal).Count() != ids.Count) return "duplicate";
                var order = d["categoryOrder"] as JsonObject ?? (JsonObject)(d["categoryOrder"] = new JsonObject());
                Set(order, PosDesignJson.Str(op["parent"]) ?? "root", ids.ToList());
                return null;
            }
            default:
                // Any other op name is refused with "op".
                return "op";
        }
    }

    /// Ставит элемент в зону на место index (с ограничением по длине), убрав его из прежней зоны.
    private static string? Place(JsonObject d, string id, string zone, int index)
    {
        // Negative indexes are refused; large ones are clamped to the list's length.
        if (index < 0) return "index";
        var zones = Zones(d);
        var from = ZoneOf(d, id);
        // Removing first makes the index count in the list without the id: moving "a" in
        // ["a","b","c"] to index 2 gives ["b","c","a"].
        if (from is not null) Set(zones, from, PosDesignJson.Strings(zones[from]).Where(x => x != id).ToList());
        // A zone not yet in the map starts as an empty list.
        var to = PosDesignJson.Strings(zones[zone]).ToList();
        to.Insert(Math.Min(index, to.Count), id);
        Set(zones, zone, to);
        return null;
    }

    /// <summary>
    /// Creates both the looks map and the id's entry on demand.
    /// </summary>
    private static JsonObject Look(JsonObject d, string id)
    {
        var looks = d["looks"] as JsonObject ?? (JsonObject)(d["looks"] = new JsonObject());
        return looks[id] as JsonObject ?? (JsonObject)(looks[id] = new JsonObject());
    }

    /// <summary>
    /// Returns a new list of the strings, so callers can edit it and store it back with Set.
    /// </summary>
    private static List<string> List(JsonObject o, string key) => PosDesignJson.Strings(o[key]).ToList();

    private static void Set(JsonObject o, string key, List<string> ids) =>
        o[key] = new JsonArray(ids.Select(i => (JsonNode?)i).ToArray());
}
