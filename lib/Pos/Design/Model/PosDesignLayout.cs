using System.Text.Json.Nodes;

namespace Garvora.Pos.Design.Model;

/// Раскладка профиля: <c>{"v":1,"base":{часть},"&lt;форм-фактор&gt;":{часть}}</c>.
public static class PosDesignLayout
{
    public const int Version = 1;

    /// Раскладка, если она годится: объект версии 1 с базовой частью-объектом; иначе null.
    public static JsonObject? SanitizeLayout(JsonNode? layout) =>
        layout is JsonObject o && PosDesignJson.Int(o["v"]) == Version && o["base"] is JsonObject ? o : null;

    /// <summary>
    /// Часть из старого вида файла (appearance): зоны, скрытые и подписи берутся как есть;
    /// с панелью функций — панель по умолчанию, если её не было.
    /// </summary>
    public static JsonObject DerivePart(JsonObject? appearance, bool functionPad)
    {
        var design = new JsonObject();
        foreach (var key in new[] { "zones", "hidden", "looks", "buttons", "categoryOrder", "pad" })
            if (appearance?[key] is { } v) design[key] = v.DeepClone();
        if (functionPad && design["pad"] is null) design["pad"] = DefaultPad();
        return new JsonObject { ["design"] = design };
    }

    /// Свойства панели функций по умолчанию.
    public static JsonObject DefaultPad() => new() { ["slot"] = "aboveTicketDock", ["cols"] = 3, ["rows"] = 2, ["buttonSize"] = "lg" };
}
