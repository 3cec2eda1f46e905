using System.Text.Json.Nodes;
using Garvora.Pos.Catalog;
using Garvora.Pos.Design.Look;
using Garvora.Pos.Design.Model;

namespace Garvora.Pos.Host;

/// На что ведёт своя кнопка: имя цели и можно ли её нажать.
public sealed record PosButtonTarget(string Name, bool Enabled);

/// Цели своих кнопок по виду (dish, category, quickSet) и id.
public sealed class PosButtonTargets(IReadOnlyDictionary<string, IReadOnlyDictionary<string, PosButtonTarget>> byKind)
{
    public PosButtonTarget? Get(string kind, string? id) =>
        id is null ? null : byKind.GetValueOrDefault(kind)?.GetValueOrDefault(id);
}

/// Клавиши панели функций по ячейкам сетки; HasSpans — есть клавиша шире одной ячейки.
public sealed record PosDesignPadSplit(IReadOnlyList<PosPadCell> Cells)
{
    public bool HasSpans => Cells.Any(c => c.Span > 1);
}

/// <summary>
/// Настройка профиля для экрана продажи: часть для форм-фактора, порядок команд в зонах, свои
/// кнопки с их целями и раскладка панели функций.
/// </summary>
public sealed class PosDesignHostState
{
    /// Зоны команд, откуда настройка может перенести команду в другую зону.
    private static readonly string[] CommandZones = ["menuBar", "menuMore", "ticketBar", "ticketMore", "functionPad"];

    private PosDesignHostState(PosScreenDesign design, IReadOnlyDictionary<string, PosCustomButtonAction> actions, bool any)
    {
        Design = design;
        Actions = actions;
        Any = any;
    }

    /// Раскладка части (зоны без скрытых, скрытые, панель, свои кнопки).
    public PosScreenDesign Design { get; }

    /// Свои кнопки части по id.
    public IReadOnlyDictionary<string, PosCustomButtonAction> Actions { get; }

    /// Настройка что-то меняет на экране.
    public bool Any { get; }

    /// <summary>
    /// Состояние из профиля: часть своего форм-фактора, иначе базовая, иначе оформление профиля.
    /// Свои кнопки получают подпись, значок и доступность по целям; блок вида списка, который
    /// экран не умеет показывать, ничего не меняет.
    /// </summary>
    public static PosDesignHostState? Of(JsonObject design, JsonObject? layout, PosFormFactor? formFactor, PosButtonTargets targets,
        string? businessType, IReadOnlyDictionary<string, IReadOnlyCollection<string>> listViews, string platform)
    {
        var ff = formFactor is { } f ? PosFormFactors.Id(f) : null;
        var part = (ff is null ? null : layout?[ff] as JsonObject) ?? layout?["base"] as JsonObject
            ?? new JsonObject { ["design"] = design.DeepClone() };
        var screen = new PosScreenDesign(part, new PosScreenDesignOptions { FormFactor = ff, FunctionPad = true });
        var d = screen.Part;
        var actions = new Dictionary<string, PosCustomButtonAction>(StringComparer.Ordinal);
        foreach (var (id, _) in PosCustomButtons.Raw(d))
            if (screen.Button(id) is { Kind: { } kind } cb)
                actions[id] = Action(cb, kind, targets.Get(kind, cb.Ref), businessType);
        var blocks = (d?["blocks"] as JsonObject)?.Any(b =>
            !b.Key.StartsWith("list:", StringComparison.Ordinal)
            || listViews.GetValueOrDefault(b.Key["list:".Length..]) is { Count: > 0 }) == true;
        var any = screen.Zones.Count > 0 || screen.Hidden.Count > 0 || actions.Count > 0 || blocks
            || d?["looks"] is JsonObject { Count: > 0 } || d?["categoryOrder"] is JsonObject { Count: > 0 } || d?["pad"] is JsonObject;
        return new PosDesignHostState(screen, actions, any);
    }

    private static PosCustomButtonAction Action(PosCustomButton cb, string kind, PosButtonTarget? target, string? businessType)
    {
        var label = cb.Label ?? target?.Name ?? cb.Ref ?? cb.Id;
        return new PosCustomButtonAction(
            Kind: kind switch
            {
                "dish" => PosButtonActionKind.Dish,
                "category" => PosButtonActionKind.Category,
                "quickSet" => PosButtonActionKind.QuickSet,
                _ => PosButtonActionKind.CustomLink,
            },
            Ref: cb.Ref ?? "",
            Label: label,
            Icon: cb.Icon ?? (kind == "dish" ? PosCustomButtonActions.ItemIcon(businessType) : PosDesignCatalog.CustomButtonIcon(kind)),
            // Ссылка доступна, если задана; прочие — если цель есть и доступна.
            Enabled: cb.Ref is not null && (kind == "link" || target?.Enabled == true),
            AccessibleName: target is not null && target.Name != label ? label + " — " + target.Name : label);
    }

    /// <summary>
    /// Порядок команд зоны. Зона из настройки: её видимые элементы по порядку, затем команды зоны,
    /// которых настройка не ставит никуда (новые); команды, перенесённые из других зон, берутся
    /// там (<paramref name="zoneIds"/> спрашивается и о них). Без зоны в настройке — команды зоны
    /// без скрытых и перенесённых. Панель функций с сеткой — только то, что в неё вмещается.
    /// </summary>
    public IReadOnlyList<string> Zone(string zone, Func<string, IReadOnlyList<string>> zoneIds, (int Cols, int Rows)? padGrid)
    {
        var own = zoneIds(zone);
        var d = Design.Part;
        bool Free(string id) => !Design.Hidden.Contains(id) && (d is null || PosDesignOps.ZoneOf(d, id) is null);
        List<string> order;
        if (Design.Zones.TryGetValue(zone, out var ids))
        {
            order = [.. ids];
            var away = order.Where(id => !own.Contains(id) && !PosCustomButtons.IsId(id)).ToHashSet(StringComparer.Ordinal);
            foreach (var other in CommandZones)
            {
                if (away.Count == 0) break;
                if (other == zone) continue;
                away.ExceptWith(zoneIds(other));
            }
            order.AddRange(own.Where(id => Free(id) && !order.Contains(id)));
        }
        else order = [.. own.Where(Free)];
        if (zone != "functionPad" || padGrid is not { } g) return order;
        var cells = g.Cols * g.Rows;
        var used = 0;
        var fit = new List<string>();
        foreach (var id in order)
        {
            var span = Span(id, g.Cols);
            if (used + span > cells) continue;
            fit.Add(id);
            used += span;
        }
        return fit;
    }

    /// Ширина клавиши панели в ячейках: 1 или 2, не шире сетки.
    private int Span(string id, int cols) => Math.Max(1, Math.Min(cols, PosDesignJson.Int(Design.Part?["pad"]?["span"]?[id]) ?? 1));

    /// <summary>
    /// Клавиши панели функций по ячейкам: в порядке настройки, слева направо; клавиша, которой
    /// не хватает места в ряду, начинает следующий ряд.
    /// </summary>
    public PosDesignPadSplit PadSplit(IReadOnlyList<string> ids, (int Cols, int Rows)? padGrid)
    {
        var cols = Math.Max(1, padGrid?.Cols ?? PosDesignJson.Int(Design.Pad?.Pad["cols"]) ?? 3);
        var cells = new List<PosPadCell>();
        int row = 0, col = 0;
        foreach (var id in Zone("functionPad", z => z == "functionPad" ? ids : [], padGrid))
        {
            var span = Span(id, cols);
            if (col + span > cols) { row++; col = 0; }
            cells.Add(new PosPadCell(Id: id, Row: row, Col: col, Span: span));
            col += span;
            if (col >= cols) { row++; col = 0; }
        }
        return new PosDesignPadSplit(cells);
    }
}

/// Подписи и вид кнопок экрана продажи по настройке.
public static class PosDesignHost
{
    /// Поля строки чека, которыми управляет вид списка; прочие показываются всегда.
    private static readonly string[] ListFields = ["name", "qty", "price", "modifiers", "note", "remove"];

    /// Значок-символ в начале подписи ("📂 Счета" → "📂", "Счета"); подпись без него — null.
    public static (string? Glyph, string Text) SplitGlyph(string? label)
    {
        if (string.IsNullOrEmpty(label)) return (null, "");
        var space = label.IndexOf(' ');
        return space > 0 && !label[..space].Any(char.IsLetterOrDigit)
            ? (label[..space], label[(space + 1)..].TrimStart())
            : (null, label);
    }

    /// Вид кнопки отличается от встроенного: другая подпись, значок или размер.
    public static bool Changed(PosCommandFace face, string text) =>
        face.Label != text || face.Icon is not null || !face.Metrics.Today;

    /// Метка оформленной кнопки для доступности: "design" и что изменено (label, icon, size).
    public static string ItemStatus(PosCommandFace face, bool icon, string text)
    {
        var parts = new List<string> { "design" };
        if (face.Label != text) parts.Add("label");
        if (icon) parts.Add("icon");
        if (!face.Metrics.Today) parts.Add("size");
        return string.Join(' ', parts);
    }

    /// Показывать ли поле строки чека: без вида списка — да; поле вида — если вид его включает.
    public static bool ShowsLineField(PosListLook? look, string field) =>
        look is null || !ListFields.Contains(field) || look.Fields.Contains(field);
}
