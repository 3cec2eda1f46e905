using System.Text.Json.Nodes;
using Garvora.Pos.Design.Model;

namespace Garvora.Pos.Catalog;

/// <summary>Раскладка экрана после сборки: элемент → зона, зона → элементы по порядку.</summary>
public sealed record PosScreenResolved(
    IReadOnlyDictionary<string, string> Placement,
    IReadOnlyDictionary<string, IReadOnlyList<string>> Zones);

/// <summary>
/// Экран приёма заказа, каким его разложил профиль точки: вид устройства, зоны с элементами по порядку (скрытые в зоны
/// не попадают), признаки экрана. Без раскладки (<see cref="None"/>) экран показывает свои элементы как есть.
/// </summary>
public sealed partial class PosScreenView
{
    /// <summary>Экран без раскладки.</summary>
    public static PosScreenView None { get; } = new(null, null, null, new Dictionary<string, bool>(StringComparer.Ordinal));

    private readonly IReadOnlySet<string>? _hidden;
    private readonly IReadOnlyDictionary<string, bool> _flags;

    private PosScreenView(PosFormFactor? formFactor, PosScreenResolved? resolved, IReadOnlySet<string>? hidden,
        IReadOnlyDictionary<string, bool> flags)
    {
        FormFactor = formFactor;
        Resolved = resolved;
        _hidden = hidden;
        _flags = flags;
    }

    /// <summary>Вид устройства кассы, для которой разложен экран; null — не известен (вид из файла, ещё не для кассы).</summary>
    public PosFormFactor? FormFactor { get; }

    /// <summary>Раскладка; null — у экрана её нет.</summary>
    public PosScreenResolved? Resolved { get; }

    /// <summary>Экран разложен профилем: команды берутся из его зон.</summary>
    public bool HasLayout => Resolved is not null;

    /// <summary>
    /// Показан ли элемент: признак "&lt;id&gt;.on" решает первым; с раскладкой — стоит ли он в зоне,
    /// без неё — не скрыт ли он.
    /// </summary>
    public bool Shows(string id)
    {
        if (_flags.TryGetValue(id + ".on", out var on)) return on;
        return Resolved is { } r ? r.Placement.ContainsKey(id) : _hidden?.Contains(id) != true;
    }

    /// <summary>Элемент скрыт профилем (режимом настройки), стоит он в зоне или нет.</summary>
    public bool Hides(string id) => _hidden?.Contains(id) == true;

    /// <summary>Элементы зоны по порядку; без раскладки или без зоны — пусто.</summary>
    public IReadOnlyList<string> Zone(string zone) => Resolved?.Zones.GetValueOrDefault(zone) ?? [];

    /// <summary>
    /// Экран с признаком <paramref name="key"/>. Признак "&lt;id&gt;.on" включает элемент: на разложенном экране
    /// он встаёт в конец меню чека ("ticketMore"), если его нет ни в одной зоне; выключенный уходит из зон.
    /// </summary>
    public PosScreenView With(string key, bool value)
    {
        var flags = new Dictionary<string, bool>(_flags, StringComparer.Ordinal) { [key] = value };
        var resolved = Resolved;
        if (resolved is not null && key.EndsWith(".on", StringComparison.Ordinal))
        {
            var id = key[..^3];
            var zones = resolved.Zones.ToDictionary(z => z.Key, z => z.Value.ToList(), StringComparer.Ordinal);
            if (value && !resolved.Placement.ContainsKey(id))
                (zones.TryGetValue("ticketMore", out var more) ? more : zones["ticketMore"] = []).Add(id);
            if (!value)
                foreach (var list in zones.Values) list.Remove(id);
            resolved = Resolve(zones.ToDictionary(z => z.Key, z => (IReadOnlyList<string>)z.Value, StringComparer.Ordinal));
        }
        return new PosScreenView(FormFactor, resolved, _hidden, flags) { PadDesign = PadDesign, Pad = Pad };
    }

    /// <summary>
    /// Экран из части профиля (<see cref="PosDesignFile.PartFor"/>): зоны без скрытых элементов. Часть без зон —
    /// экран без раскладки, но со скрытыми элементами.
    /// </summary>
    public static PosScreenView Of(JsonObject? part, PosFormFactor? formFactor)
    {
        if (part is null) return formFactor is null ? None : new PosScreenView(formFactor, null, null, None._flags);
        var design = new PosScreenDesign(part, new PosScreenDesignOptions
        {
            FormFactor = formFactor is { } f ? PosFormFactors.Id(f) : null,
            FunctionPad = part["design"]?["pad"] is JsonObject,
        });
        var resolved = design.Zones.Count > 0 ? Resolve(design.Zones) : null;
        return new PosScreenView(formFactor, resolved, design.Hidden, None._flags)
        {
            PadDesign = design.Pad,
            Pad = resolved is null ? null : PosFunctionPad.From(part["design"] as JsonObject),
        };
    }

    /// <summary>Панель функций экрана; null — панели нет.</summary>
    public PosFunctionPad? Pad { get; private init; }

    /// <summary>
    /// Экран с панелью, подогнанной под ширину: в зоне панели остаются клавиши, которые <paramref name="keep"/>
    /// оставляет; <paramref name="fitChrome"/> (панель отнимает ряды чека) — не больше клавиш, чем ячеек панели.
    /// </summary>
    public PosScreenView WithPad(PosFunctionPad pad, Func<string, bool> keep, bool fitChrome = false)
    {
        var resolved = Resolved;
        if (resolved is not null)
        {
            var keys = Zone("functionPad").Where(keep);
            if (fitChrome) keys = keys.Take(pad.Cols * pad.Rows);
            var zones = new Dictionary<string, IReadOnlyList<string>>(resolved.Zones, StringComparer.Ordinal)
            {
                ["functionPad"] = keys.ToList(),
            };
            resolved = Resolve(zones);
        }
        return new PosScreenView(FormFactor, resolved, _hidden, _flags) { PadDesign = PadDesign, Pad = pad };
    }

    /// <summary>Панель функций, как её разложила часть профиля; null — панели нет.</summary>
    public PosDesignPadDesign? PadDesign { get; private init; }

    private static PosScreenResolved Resolve(IReadOnlyDictionary<string, IReadOnlyList<string>> zones)
    {
        var placement = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (zone, ids) in zones)
            foreach (var id in ids) placement.TryAdd(id, zone);
        return new PosScreenResolved(placement, zones);
    }
}
