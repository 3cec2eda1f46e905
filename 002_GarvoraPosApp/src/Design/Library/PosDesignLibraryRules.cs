using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Pos.App.Design.Commands;
using Garvora.Pos.App.Design.ListMode;
using Garvora.Pos.Design.Model;

namespace Garvora.Pos.App.Design.Library;

public enum PosDesignLibFilter { All, Hidden, New, Own }

public enum PosDesignLibOrder { Sections, Alphabetical }

/// <summary>
/// Элемент библиотеки: что можно поставить на экран. Zone — его зона в части (null — нигде),
/// OnScreenZone — зона, где он виден; Put — поставить одним нажатием, PutTo — в другую зону.
/// Problem — своя кнопка, цель которой экран не может показать.
/// </summary>
public sealed record PosDesignLibItem(string Id, string Name, string? Zone, string? OnScreenZone, bool Hidden, bool Own, bool New,
    string? Problem, PosDesignStep Put, IReadOnlyList<PosDesignMoveTarget> PutTo)
{
    public string Tail => PosDesignEditRules.Kebab(Id);
    public bool CanPutTo => PutTo.Any(m => m.Step.Enabled);
}

public sealed record PosDesignLibGroup(string Id, IReadOnlyList<PosDesignLibItem> Items)
{
    public string AutomationId => "pos-dm-lib-group-" + PosDesignEditRules.Kebab(Id);
}

/// Вид своей кнопки в мастере: доступен ли и почему нет.
public sealed record PosDesignLibKind(string Kind, bool Enabled, string? Why)
{
    public string Tail => PosDesignEditRules.Kebab(Kind);
}

/// Зона для своей кнопки в мастере и шаг постановки туда.
public sealed record PosDesignLibZone(string Zone, PosDesignStep Step);

/// Правила библиотеки элементов и своих кнопок.
public static class PosDesignLibraryRules
{
    /// Сколько своих кнопок держит часть.
    public const int ButtonLimit = 12;

    /// Блоки, которые экран продажи рисует сам (не команды).
    public static IReadOnlySet<string> DrawnBlocks { get; } = PosDesignCatalog.Blocks.ToHashSet(StringComparer.Ordinal);

    private static IReadOnlyList<string> PutZones => ["menuBar", "ticketBar", "functionPad", "menuMore", "ticketMore"];

    private static JsonObject DesignOf(PosDesignEditRules r, JsonObject current) => current["design"] as JsonObject ?? new JsonObject();

    public static bool AtLimit(PosDesignEditRules r) => r.Design.Part?["buttons"] is JsonObject b && b.Count >= ButtonLimit;

    /// Элементы библиотеки: всё, что есть в зонах части (и скрытое), свои кнопки и команды кассы, которых на экране нет (новые).
    public static IReadOnlyList<PosDesignLibItem> Build(PosDesignEditRules r, Func<string, bool> drawable, Func<string, string> nameOf,
        JsonObject current, int? padSlot, string? businessType)
    {
        var design = DesignOf(r, current);
        var ids = (design["zones"] as JsonObject)?.Where(z => PosDesignEditRules.CommandZones.Contains(z.Key))
            .SelectMany(z => PosDesignJson.Strings(z.Value)).ToList() ?? [];
        ids.AddRange(PosCustomButtons.Raw(design).Select(kv => kv.Key));
        ids.AddRange(PosDesignCatalog.Commands);
        var items = new List<PosDesignLibItem>();
        foreach (var id in ids.Distinct())
        {
            var zone = r.ZoneOf(id);
            var hidden = r.Design.Hidden.Contains(id);
            var own = PosCustomButtons.IsId(id);
            var onScreen = zone is not null && !hidden ? zone : null;
            PosDesignStep put;
            if (padSlot is { } slot) put = Step(r, PosDesignOp.PadAssign(id, slot));
            else if (hidden) put = Step(r, new JsonObject { ["op"] = "show", ["id"] = id });
            else if (zone is null) put = Step(r, PosDesignOp.Move(id, "menuBar", int.MaxValue));
            else put = PosDesignStep.None;
            var putTo = PutZones.Where(z => z != zone)
                .Select(z => new PosDesignMoveTarget(z, Step(r, PosDesignOp.Move(id, z, int.MaxValue)))).ToList();
            items.Add(new PosDesignLibItem(id, nameOf(id), zone, onScreen, hidden, own, zone is null,
                own && !drawable(id) ? "ref" : null, put, putTo));
        }
        return items;
    }

    private static PosDesignStep Step(PosDesignEditRules r, JsonObject op) => r.Try(op) switch
    {
        null => new PosDesignStep(op, null),
        "noop" => PosDesignStep.None,
        var code => new PosDesignStep(null, code),
    };

    public static (int Hidden, int Fresh, int Own) Counts(IReadOnlyList<PosDesignLibItem> items) =>
        (items.Count(i => i.Hidden), items.Count(i => i.New), items.Count(i => i.Own));

    /// Группы по фильтру и поиску: по зонам (свои — отдельно) или одним списком по алфавиту.
    public static IReadOnlyList<PosDesignLibGroup> Groups(IReadOnlyList<PosDesignLibItem> items, PosDesignLibFilter filter,
        string? search, string? businessType, PosDesignLibOrder? order)
    {
        var q = (search ?? "").Trim();
        var shown = items.Where(i => filter switch
            {
                PosDesignLibFilter.Hidden => i.Hidden,
                PosDesignLibFilter.New => i.New,
                PosDesignLibFilter.Own => i.Own,
                _ => true,
            })
            .Where(i => q.Length == 0 || i.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase) || i.Id.Contains(q, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (order == PosDesignLibOrder.Alphabetical)
            return shown.Count == 0 ? [] : [new PosDesignLibGroup("frequent", shown.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList())];
        return shown.GroupBy(i => i.Own ? "own" : i.Zone ?? "menuBar")
            .OrderBy(g => g.Key == "own" ? 1 : 0)
            .Select(g => new PosDesignLibGroup(g.Key, g.ToList())).ToList();
    }

    /// Виды своих кнопок: доступен, если есть на что вести.
    public static IReadOnlyList<PosDesignLibKind> Kinds(PosDesignCbRefs refs) => PosCustomButtons.Kinds.Select(k =>
    {
        var pool = refs.Of(k);
        string? why = k switch
        {
            "link" when refs.LinkFailed => "noLinks",
            "link" when pool is { Count: 0 } => "noLinks",
            "quickSet" when pool is { Count: 0 } => "noQuickSets",
            "dish" or "category" when pool is { Count: 0 } => "noMenu",
            _ => null,
        };
        return new PosDesignLibKind(k, why is null, why);
    }).ToList();

    public static PosDesignCbDraft StartDraft(PosDesignCbRefs refs, bool atLimit) =>
        new(atLimit ? null : Kinds(refs).FirstOrDefault(k => k.Enabled)?.Kind, null, null, null, null, null, null);

    public static PosDesignCbDraft EditDraft(string id, PosCustomButton cb, string? refName) =>
        new(cb.Kind, cb.Ref, refName, cb.Label, cb.Icon, null, null, id);

    public static string? LabelFor(PosDesignCbDraft d) => string.IsNullOrWhiteSpace(d.Label) ? null : d.Label.Trim();

    /// Правка, которой мастер завершается: новая кнопка в зоне или правка существующей; null — черновик не готов.
    public static JsonObject? DoneOp(PosDesignCbDraft d, PosCustomButton? before)
    {
        if (d.Kind is null || d.Ref is null) return null;
        var button = new JsonObject { ["kind"] = d.Kind, ["ref"] = d.Ref, ["label"] = LabelFor(d), ["icon"] = d.Icon };
        if (d.EditId is { } edit)
            return before is not null && before.Kind == d.Kind && before.Ref == d.Ref && before.Label == LabelFor(d) && before.Icon == d.Icon
                ? null
                : new JsonObject { ["op"] = "editButton", ["id"] = edit, ["button"] = button };
        if (d.Zone is null) return null;
        return new JsonObject
        {
            ["op"] = "addButton",
            ["id"] = PosCustomButtons.Prefix + Guid.NewGuid().ToString("N")[..8],
            ["button"] = button,
            ["zone"] = d.Zone,
            ["index"] = d.Index ?? int.MaxValue,
        };
    }

    /// Сколько полей черновика изменено с начала мастера.
    public static int DraftChanges(PosDesignCbDraft start, PosDesignCbDraft d) =>
        new[] { start.Kind != d.Kind, start.Ref != d.Ref, start.Label != d.Label, start.Icon != d.Icon, start.Zone != d.Zone }.Count(x => x);

    /// Id кнопки, появившейся после правки.
    public static string? NewButtonId(IEnumerable<string> before, IEnumerable<string> now) =>
        now.Except(before, StringComparer.Ordinal).FirstOrDefault();

    /// Цели по запросу (в имени или подсказке), не больше max; второй — сколько осталось.
    public static (IReadOnlyList<PosDesignCbRef>, int) FindRefsPage(IReadOnlyList<PosDesignCbRef> pool, string? query, int max)
    {
        var q = (query ?? "").Trim();
        var found = pool.Where(r => q.Length == 0 || r.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || (r.Hint?.Contains(q, StringComparison.CurrentCultureIgnoreCase) ?? false)).ToList();
        return (found.Take(max).ToList(), Math.Max(0, found.Count - max));
    }

    public static string RefTail(string id) => string.Concat(id.Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-'));

    /// Имя цели своей кнопки.
    public static string? RefName(PosDesignCbRefs? refs, PosCustomButton b) =>
        refs?.Of(b.Kind)?.FirstOrDefault(r => r.Id == b.Ref)?.Name;

    /// "Шаг {step} из {last}".
    public static string StepText(string template, int step, int last) =>
        template.Replace("{step}", step.ToString(CultureInfo.CurrentCulture), StringComparison.Ordinal)
            .Replace("{last}", last.ToString(CultureInfo.CurrentCulture), StringComparison.Ordinal);

    /// Зоны для своей кнопки и можно ли туда поставить.
    public static IReadOnlyList<PosDesignLibZone> Zones(PosDesignEditRules r, PosDesignCbDraft d) => PutZones.Select(z =>
        new PosDesignLibZone(z, z == "functionPad" && r.Pad().Span < 1 && !d.Editing
            ? new PosDesignStep(null, "padFull")
            : new PosDesignStep(new JsonObject(), null))).ToList();
}
