using System.Text.Json.Nodes;

namespace Garvora.Pos.Design.Model;


/// Панель функций части: её свойства, занятые клавиши с шириной, свободные ячейки и не вместившиеся.
public sealed record PosDesignPadDesign(JsonObject Pad, IReadOnlyList<(string Id, int Span)> Items, int Span, IReadOnlyList<string> Overflow);

/// <summary>
/// Раскладка экрана, собранная из части: зоны с видимыми элементами по порядку, свои кнопки,
/// панель функций. Скрытые элементы в зоны не попадают.
/// </summary>
public sealed class PosScreenDesign
{
    public JsonObject? Part { get; }
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Zones { get; }
    public IReadOnlySet<string> Hidden { get; }
    public PosDesignPadDesign? Pad { get; }
    private readonly JsonObject? _buttons;

    public PosScreenDesign(JsonObject? part, PosScreenDesignOptions options)
    {
        var d = part?["design"] as JsonObject;
        Part = d;
        Hidden = PosDesignJson.Strings(d?["hidden"]).ToHashSet(StringComparer.Ordinal);
        Zones = (d?["zones"] as JsonObject)?.ToDictionary(z => z.Key,
            z => (IReadOnlyList<string>)PosDesignJson.Strings(z.Value).Where(id => !Hidden.Contains(id)).ToList(), StringComparer.Ordinal)
            ?? new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        _buttons = d?["buttons"] as JsonObject;
        if (!options.FunctionPad) return;
        var pad = d?["pad"] as JsonObject ?? PosDesignLayout.DefaultPad();
        // Ячеек столько, сколько экран продажи покажет: столбцы — какие он даст панели.
        var cells = (options.PadCols?.Invoke(pad) ?? PosDesignJson.Int(pad["cols"]) ?? 3) * (PosDesignJson.Int(pad["rows"]) ?? 2);
        var items = new List<(string, int)>();
        var overflow = new List<string>();
        var used = 0;
        foreach (var id in Zones.GetValueOrDefault("functionPad") ?? [])
        {
            var span = PosDesignJson.Int(pad["span"]?[id]) ?? 1;
            if (used + span > cells) { overflow.Add(id); continue; }
            items.Add((id, span));
            used += span;
        }
        Pad = new PosDesignPadDesign(pad, items, cells - used, overflow);
    }

    /// Клавиша панели функций шириной в две ячейки.
    public bool PadSpan2(string id) => Pad?.Items.Any(i => i.Id == id && i.Span == 2) == true;

    /// Своя кнопка по id или null.
    public PosCustomButton? Button(string id) => _buttons?[id] is JsonObject o ? PosCustomButtons.Sanitize(o, id) : null;
}
