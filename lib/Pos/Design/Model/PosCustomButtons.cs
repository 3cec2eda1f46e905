using System.Text.Json.Nodes;

namespace Garvora.Pos.Design.Model;

/// Своя кнопка части: вид (dish, category, quickSet, link), на что она ведёт, подпись и значок.
public sealed record PosCustomButton(string Id, string? Kind, string? Ref, string? Label, string? Icon);

/// На что может вести своя кнопка: id, имя и подсказка (например, категория блюда).
public sealed record PosDesignCbRef(string Id, string Name, string? Hint);

/// Цели своих кнопок по видам; ссылки грузятся отдельно (null — ещё нет), LinkFailed — не загрузились.
public sealed record PosDesignCbRefs(IReadOnlyList<PosDesignCbRef> Dish, IReadOnlyList<PosDesignCbRef> Category,
    IReadOnlyList<PosDesignCbRef> QuickSet, IReadOnlyList<PosDesignCbRef>? Link, bool LinkFailed)
{
    public static PosDesignCbRefs Empty { get; } = new([], [], [], null, false);

    public IReadOnlyList<PosDesignCbRef>? Of(string? kind) => kind switch
    {
        "dish" => Dish,
        "category" => Category,
        "quickSet" => QuickSet,
        "link" => Link,
        _ => null,
    };
}

/// Черновик своей кнопки в мастере: вид, цель, подпись, значок, куда поставить; EditId — правка существующей.
public sealed record PosDesignCbDraft(string? Kind, string? Ref, string? RefName, string? Label, string? Icon,
    string? Zone, int? Index, string? EditId = null)
{
    public bool Editing => EditId is not null;
}

/// Свои кнопки в "design.buttons" части.
public static class PosCustomButtons
{
    public const string Prefix = "cb_";
    public static readonly IReadOnlyList<string> Kinds = ["dish", "category", "quickSet", "link"];

    public static bool IsId(string? id) => id is not null && id.StartsWith(Prefix, StringComparison.Ordinal);

    /// Свои кнопки объекта "design" (пусто, если их нет).
    public static IEnumerable<KeyValuePair<string, JsonNode?>> Raw(JsonNode? design) =>
        design?["buttons"] as JsonObject is { } b ? b.ToList() : [];

    /// Кнопка из JSON: вид только из известных, подпись без пробелов по краям.
    public static PosCustomButton Sanitize(JsonObject o, string? id = null)
    {
        var kind = PosDesignJson.Str(o["kind"]);
        var label = PosDesignJson.Str(o["label"])?.Trim();
        return new PosCustomButton(id ?? PosDesignJson.Str(o["id"]) ?? "", kind is not null && Kinds.Contains(kind) ? kind : null,
            PosDesignJson.Str(o["ref"]), string.IsNullOrEmpty(label) ? null : label, PosDesignJson.Str(o["icon"]));
    }
}
