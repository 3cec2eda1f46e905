/*
 * Builds the step objects that PosDesignOps.Apply reads: each has an "op" name plus the fields its
 * case expects, such as "zone" and "index" for Move or "slot" for PadAssign.
 */
using System.Text.Json.Nodes;

namespace Garvora.Pos.Design.Model;

/// Шаги правки в виде JSON, как они хранятся в черновике и в журнале сессии.
public static class PosDesignOp
{
    public static JsonObject Hide(string id) => new() { ["op"] = "hide", ["id"] = id };

    public static JsonObject Move(string id, string zone, int index) =>
        new() { ["op"] = "move", ["id"] = id, ["zone"] = zone, ["index"] = index };

    public static JsonObject PadAssign(string id, int slot) =>
        new() { ["op"] = "padAssign", ["id"] = id, ["slot"] = slot };

    public static JsonObject RemoveButton(string id) => new() { ["op"] = "removeButton", ["id"] = id };

    /// <summary>
    /// A null parent is stored as JSON null, and Apply then files the order under "root".
    /// </summary>
    public static JsonObject SetCategoryOrder(string? parent, IEnumerable<string> ids) =>
        new() { ["op"] = "setCategoryOrder", ["parent"] = parent, ["ids"] = new JsonArray(ids.Select(i => (JsonNode?)i).ToArray()) };

    public static JsonObject SetIcon(string id, string? icon) => new() { ["op"] = "setIcon", ["id"] = id, ["icon"] = icon };
}
