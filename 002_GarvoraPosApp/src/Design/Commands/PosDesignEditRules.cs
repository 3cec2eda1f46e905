using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Pos.App.Design.Fit;
using Garvora.Pos.Design.Look;
using Garvora.Pos.Design.Model;
using Garvora.Pos.Design.Session;

namespace Garvora.Pos.App.Design.Commands;

/// <summary>
/// Шаг действия над элементом: готовая правка (Op) или причина отказа. Шаг без правки и без
/// причины — действия нет.
/// </summary>
public sealed record PosDesignStep(JsonObject? Op, string? Refuse)
{
    public static PosDesignStep None { get; } = new(null, null);
    public bool Enabled => Op is not null;
}

public enum PosDesignTargetKind { Command, Block }

/// Куда можно перенести элемент: зона и шаг; PadFull — панель функций полна, нужен обмен.
public sealed record PosDesignMoveOption(string Zone, PosDesignStep Step, bool PadFull = false);

public sealed record PosDesignSizeOption(string Size, PosDesignStep Step, bool Current);

/// Место вставки: зона, позиция и правка, которая ставит туда элемент.
public sealed record PosDesignSlot(string Zone, int Index, JsonObject Op)
{
    public string Tail => PosDesignEditRules.Kebab(Zone) + "-" + Index.ToString(CultureInfo.InvariantCulture);
    public bool Equals(PosDesignSlot? other) => other is not null && other.Zone == Zone && other.Index == Index;
    public override int GetHashCode() => HashCode.Combine(Zone, Index);
}

/// Что можно сделать с выбранным элементом.
public sealed record PosDesignActions(string Id, string Zone, PosDesignTargetKind Kind, int Index, int Count, bool Vertical,
    PosDesignStep Prev, PosDesignStep Next, IReadOnlyList<PosDesignMoveOption> Moves, IReadOnlyList<PosDesignSizeOption> Sizes,
    string? SizeRefuse, PosDesignStep Icon, PosDesignStep Label, PosDesignStep Hide, bool CanPlace, PosDesignStep Restore,
    PosDesignStep? Span, PosDesignStep? Remove, bool Required, bool Money, string CurrentSize)
{
    /// Причины, по которым действия закрыты.
    public IEnumerable<string> Reasons() => new[] { Hide, Label, Icon }.Select(s => s.Refuse).OfType<string>()
        .Concat(SizeRefuse is null ? [] : [SizeRefuse]).Distinct();
}

/// <summary>
/// Правила правки над текущей частью сессии: порядок зон, что можно сделать с элементом, куда его
/// поставить. Любой шаг проверяется пробным применением к копии части.
/// </summary>
public sealed class PosDesignEditRules
{
    public static readonly IReadOnlySet<string> CommandZones =
        new HashSet<string>(StringComparer.Ordinal) { "menuBar", "menuMore", "ticketBar", "ticketMore", "functionPad" };

    private readonly JsonObject _current;
    private readonly JsonObject _design;

    public PosDesignEditRules(JsonObject current, JsonObject? part, JsonObject? appearance, PosDesignContext context,
        PosScreenDesign design, PosScreenDesignOptions view)
    {
        _current = current;
        _design = current["design"] as JsonObject ?? new JsonObject();
        Design = design;
    }

    public PosScreenDesign Design { get; }

    /// Списки «⋮» идут сверху вниз.
    public static bool IsVertical(string zone) => zone is "menuMore" or "ticketMore";

    /// qtyMultiplier → qty-multiplier.
    public static string Kebab(string id) => string.Concat(id.Select((ch, i) =>
        char.IsUpper(ch) ? (i > 0 ? "-" : "") + char.ToLowerInvariant(ch) : ch.ToString()));

    /// Длина подписи в кодовых точках.
    public static int LabelLength(string? text)
    {
        var t = text ?? "";
        var n = 0;
        for (var i = 0; i < t.Length; i += char.IsSurrogatePair(t, i) ? 2 : 1) n++;
        return n;
    }

    /// Подпись; пустая возвращает подпись по умолчанию.
    public static JsonObject LabelOp(string id, string? text) =>
        new() { ["op"] = "setLabel", ["id"] = id, ["label"] = string.IsNullOrWhiteSpace(text) ? null : text.Trim() };

    /// Высота кнопки размера size в мм на этом экране; null — плотность неизвестна.
    public static double? SizeMm(string size, bool money, PosLookInput look, double? dipPerMm) =>
        dipPerMm is > 0 ? Math.Round(look.ButtonDip(size) / dipPerMm.Value, 1) : null;

    public static double? SmallMm(bool touch, double? dipPerMm, double w, double h, bool money) =>
        PosDesignFit.SmallMm(touch, dipPerMm, w, h, money);

    /// Зона элемента (и скрытого), или null.
    public string? ZoneOf(string id) => PosDesignOps.ZoneOf(_design, id);

    /// Видимые элементы зоны по порядку.
    public IReadOnlyList<string> Order(string zone) => Design.Zones.GetValueOrDefault(zone) ?? [];

    public PosDesignPadDesign Pad() => Design.Pad ?? new PosDesignPadDesign(PosDesignLayout.DefaultPad(), [], 0, []);

    /// Пробное применение: код отказа, "noop" — ничего не меняется, null — можно.
    public string? Try(JsonObject op)
    {
        var copy = (JsonObject)_current.DeepClone();
        if (PosDesignOps.Apply(copy, (JsonObject)op.DeepClone()) is { } code) return code;
        return JsonNode.DeepEquals(copy, _current) ? "noop" : null;
    }

    private PosDesignStep Step(JsonObject op) => Try(op) switch
    {
        null => new PosDesignStep(op, null),
        "noop" => PosDesignStep.None,
        var code => new PosDesignStep(null, code),
    };

    /// Подпись и значок элемента в части.
    public (string? Icon, string? Label) CurrentLook(string id, string zone)
    {
        var look = _design["looks"]?[id];
        return (PosDesignJson.Str(look?["icon"]), PosDesignJson.Str(look?["label"]));
    }

    /// Индекс вставки в зоне (в её полном списке без самого элемента) перед видимым элементом at.
    private int RawIndex(string id, string zone, int at)
    {
        var raw = PosDesignJson.Strings(_design["zones"]?[zone]).Where(x => x != id).ToList();
        var order = Order(zone).Where(x => x != id).ToList();
        return at < order.Count ? raw.IndexOf(order[at]) : raw.Count;
    }

    public PosDesignActions? Inspect(string id)
    {
        if (ZoneOf(id) is not { } zone) return null;
        var kind = CommandZones.Contains(zone) ? PosDesignTargetKind.Command : PosDesignTargetKind.Block;
        var order = Order(zone).ToList();
        var at = order.IndexOf(id);
        var money = PosDesignCatalog.Element(id)?.Money == true;
        var size = PosDesignJson.Str(_design["looks"]?[id]?["size"]) ?? "md";
        var command = kind == PosDesignTargetKind.Command;
        var prev = at > 0 ? Step(PosDesignOp.Move(id, zone, RawIndex(id, zone, at - 1))) : PosDesignStep.None;
        // без самого элемента следующий видимый стоит на его месте: ставим сразу за ним
        var next = at >= 0 && at + 1 < order.Count ? Step(PosDesignOp.Move(id, zone, RawIndex(id, zone, at) + 1)) : PosDesignStep.None;
        var moves = command
            ? CommandZones.Where(z => z != zone).Select(z =>
            {
                var full = z == "functionPad" && Pad().Span < 1;
                return new PosDesignMoveOption(z, full ? new PosDesignStep(null, "padFull") : Step(PosDesignOp.Move(id, z, int.MaxValue)), full);
            }).ToList()
            : [];
        var sizes = command
            ? PosDesignOps.Sizes.Select(s => new PosDesignSizeOption(s,
                s == size ? PosDesignStep.None : Step(new JsonObject { ["op"] = "resize", ["id"] = id, ["size"] = s }), s == size)).ToList()
            : [];
        var block = new PosDesignStep(null, "block");
        var marker = new PosDesignStep(new JsonObject(), null);
        return new PosDesignActions(id, zone, kind, at + 1, order.Count, IsVertical(zone), prev, next, moves, sizes,
            command ? null : "block",
            command ? marker : block,
            command ? marker : block,
            Step(PosDesignOp.Hide(id)),
            command,
            Step(new JsonObject { ["op"] = "restore", ["id"] = id }),
            zone == "functionPad" ? Step(new JsonObject { ["op"] = "setPadSpan", ["id"] = id, ["span"] = Design.PadSpan2(id) ? 1 : 2 }) : null,
            Design.Button(id) is not null ? Step(PosDesignOp.RemoveButton(id)) : null,
            PosDesignOps.Required.Contains(id), money, size);
    }

    /// Места вставки элемента в зонах на экране: перед каждым видимым элементом и в конце.
    public IEnumerable<PosDesignSlot> Slots(string id, IEnumerable<string> zones)
    {
        foreach (var zone in zones)
        {
            if (zone == "functionPad" && ZoneOf(id) != "functionPad" && Pad().Span < 1) continue;
            var order = Order(zone).Where(x => x != id).ToList();
            for (var i = 0; i <= order.Count; i++)
            {
                var op = PosDesignOp.Move(id, zone, RawIndex(id, zone, i));
                if (Try(op) is null) yield return new PosDesignSlot(zone, i, op);
            }
        }
    }

    /// Обмен с клавишей полной панели функций: по месту на каждую клавишу.
    public IEnumerable<PosDesignSlot> PadSwaps(string id) =>
        Order("functionPad").Select((with, i) => (with, i)).Where(t => t.with != id)
            .Select(t => new PosDesignSlot("functionPad", t.i, new JsonObject { ["op"] = "padSwap", ["id"] = id, ["with"] = t.with }));

    /// Команды, которые можно поставить на панель функций: всё, что не на ней, включая скрытые и свои кнопки.
    public IReadOnlyList<string> PadCandidates()
    {
        var pad = PosDesignJson.Strings(_design["zones"]?["functionPad"]);
        var ids = CommandZones.Where(z => z != "functionPad").SelectMany(z => PosDesignJson.Strings(_design["zones"]?[z]))
            .Concat((_design["buttons"] as JsonObject)?.Select(kv => kv.Key) ?? []);
        return ids.Where(x => !pad.Contains(x)).Distinct().ToList();
    }
}
