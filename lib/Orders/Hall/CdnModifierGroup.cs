using System.Text.Json.Nodes;

namespace Garvora.Orders.Hall;

/// <summary>
/// Группа модификаторов: от <see cref="Min"/> до <see cref="Max"/> выбранных опций (Max 0 — без потолка),
/// первые <see cref="Free"/> выбранных — бесплатно; <see cref="Prefixes"/> — разрешённые приставки («extra», «no»).
/// </summary>
public sealed record CdnModifierGroup
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public int Min { get; init; }
    public int Max { get; init; }
    public int Free { get; init; }
    public IReadOnlyList<string> Prefixes { get; init; } = [];
    public IReadOnlyList<CdnModifierOption> Options { get; init; } = [];

    internal static CdnModifierGroup From(JsonObject o) => new()
    {
        Id = CdnMenu.Str(o, "id") ?? "",
        Name = CdnMenu.Str(o, "name") ?? "",
        Min = (int)CdnMenu.Num(o, "min"),
        Max = (int)CdnMenu.Num(o, "max"),
        Free = (int)CdnMenu.Num(o, "free"),
        Prefixes = (o["prefixes"]?.AsArray() ?? []).Select(n => n?.GetValue<string>() ?? "").Where(s => s.Length > 0).ToList(),
        Options = (o["options"]?.AsArray() ?? []).OfType<JsonObject>()
            .Select(x => new CdnModifierOption
            {
                Id = CdnMenu.Str(x, "id") ?? "",
                Name = CdnMenu.Str(x, "name") ?? "",
                Price = CdnMenu.Num(x, "price"),
                Default = CdnMenu.Flag(x, "default"),
                StoppedUntil = CdnMenu.Flag(x, "stopped") ? DateTimeOffset.MaxValue : CdnMenu.Time(x, "stoppedUntil"),
            })
            .ToList(),
    };
}

/// <summary>Опция группы модификаторов.</summary>
public sealed record CdnModifierOption : CdnOption
{
    /// <summary>Выбрана, когда окно опций открывается.</summary>
    public bool Default { get; init; }
}
