/*
 * Works out how one list on the sales screen is shown (view, density, fields, sort) from the
 * part's "list:<id>" block, filling in defaults for anything missing or unknown. It also builds
 * the edit steps the settings sheet offers. Now resolves the current state into a
 * PosResolvedListView. Views, Densities, Sorts and Fields turn that state into choices, each
 * carrying a ready setBlock op for the same block. Reset drops the whole block, so Now falls back
 * to the defaults.
 */
using System.Text.Json.Nodes;
using Garvora.Pos.Design.Model;

namespace Garvora.Pos.App.Design.Blocks;

/// <summary>
/// Вид списка (строки чека и другие списки) в части: настройки лежат в блоке "list:&lt;id&gt;"
/// (view, density, fields, sort); чего нет — берётся по умолчанию.
/// </summary>
public static class PosDesignListViewRules
{
    /// <summary>
    /// Order matters: choices appear in this order, and Fields lists disabled fields in this order.
    /// </summary>
    public static readonly IReadOnlyList<string> DensityCodes = ["compact", "normal", "comfortable"];
    public static readonly IReadOnlyList<string> FieldCodes = ["name", "qty", "price", "modifiers", "note", "remove"];
    public static readonly IReadOnlyList<string> SortCodes = ["added", "name", "course"];
    /// <summary>
    /// Fields that can never be removed; Now puts them back if a stored list lacks them.
    /// </summary>
    private static readonly IReadOnlySet<string> RequiredFields = new HashSet<string>(StringComparer.Ordinal) { "name", "price" };

    /// <summary>
    /// Block key per list, e.g. "ticketLines" becomes "list:ticketLines".
    /// </summary>
    private static string Block(string list) => "list:" + list;

    private static JsonObject Set(string list, string key, JsonNode? value) =>
        new() { ["op"] = "setBlock", ["block"] = Block(list), ["key"] = key, ["value"] = value };

    /// <summary>
    /// An empty supported collection accepts any stored view; if it is empty and nothing is stored,
    /// the view is "list".
    /// </summary>
    public static PosResolvedListView? Now(PosScreenDesign design, string list, IReadOnlyCollection<string> supported)
    {
        var b = design.Part?["blocks"]?[Block(list)];
        // A stored view the list does not support is ignored, and the first supported view is used
        // instead.
        var view = PosDesignJson.Str(b?["view"]) is { } v && (supported.Count == 0 || supported.Contains(v)) ? v
            : supported.FirstOrDefault() ?? "list";
        var density = PosDesignJson.Str(b?["density"]) is { } d && DensityCodes.Contains(d) ? d : "normal";
        // A stored array keeps only known codes, first occurrence first; with no array, every
        // field except "note" is on.
        var fields = b?["fields"] is JsonArray
            ? PosDesignJson.Strings(b["fields"]).Where(FieldCodes.Contains).Distinct().ToList()
            : FieldCodes.Where(f => f is not "note").ToList();
        // Missing required fields are each inserted at the front in FieldCodes order, so a stored
        // ["qty"] becomes [price, name, qty], and an empty array gives [price, name].
        foreach (var r in FieldCodes.Where(RequiredFields.Contains)) if (!fields.Contains(r)) fields.Insert(0, r);
        var sort = PosDesignJson.Str(b?["sort"]) is { } s && SortCodes.Contains(s) ? s : "added";
        return new PosResolvedListView(view, density, fields, sort);
    }

    public static IReadOnlyList<PosDesignChoice> Views(string list, PosResolvedListView now, IReadOnlyCollection<string> supported) =>
        supported.Select(v => new PosDesignChoice(v, Set(list, "view", v), v == now.View)).ToList();

    public static IReadOnlyList<PosDesignChoice> Densities(string list, PosResolvedListView now) =>
        DensityCodes.Select(d => new PosDesignChoice(d, Set(list, "density", d), d == now.Density)).ToList();

    public static IReadOnlyList<PosDesignChoice> Sorts(string list, PosResolvedListView now) =>
        SortCodes.Select(s => new PosDesignChoice(s, Set(list, "sort", s), s == now.Sort)).ToList();

    /// Поля: включённые по порядку, затем выключенные; обязательные не выключаются.
    public static IReadOnlyList<PosDesignListField> Fields(string list, PosResolvedListView now)
    {
        // Each field op writes the whole ordered array, so one setBlock replaces the full field
        // list.
        JsonObject Order(IEnumerable<string> f) => Set(list, "fields", new JsonArray(f.Select(x => (JsonNode?)x).ToArray()));
        var on = now.Fields.ToList();
        var result = new List<PosDesignListField>();
        for (var i = 0; i < on.Count; i++)
        {
            var f = on[i];
            // The swap sequences are lazy and capture the shared loop variable i, so Order must
            // materialize them within this iteration. For example, with [name, qty, price] at i=1,
            // up gives [qty, name, price] and down gives [name, price, qty].
            var swapUp = i > 0 ? on.Select((x, j) => j == i - 1 ? f : j == i ? on[i - 1] : x) : null;
            var swapDown = i + 1 < on.Count ? on.Select((x, j) => j == i ? on[i + 1] : j == i + 1 ? f : x) : null;
            var required = RequiredFields.Contains(f);
            // Required fields get no remove op; others get the current order without themselves.
            result.Add(new PosDesignListField(f, true, required, required ? null : Order(on.Where(x => x != f)),
                swapUp is null ? null : Order(swapUp), swapDown is null ? null : Order(swapDown)));
        }
        // Disabled fields come after the enabled ones; enabling appends the field at the end and
        // never offers moves.
        foreach (var f in FieldCodes.Where(f => !on.Contains(f)))
            result.Add(new PosDesignListField(f, false, false, Order(on.Append(f)), null, null));
        return result;
    }

    public static JsonObject Reset(string list) => new() { ["op"] = "resetBlock", ["block"] = Block(list) };
}
