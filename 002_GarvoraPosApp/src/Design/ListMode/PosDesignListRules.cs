/*
 * Builds the list-mode view of a screen design and moves focus through it. Build turns each zone
 * of the design into a group of rows, in zone order, and always adds a group named "hidden" at the
 * end; each row carries the edit steps that rules.Inspect offers for its element. Entries flattens
 * those groups into a navigation list of headers and rows. Key and IndexOf map an entry to a
 * string key and back, so focus can be found again after a rebuild. Step then moves within that
 * same entries list.
 */
using System.Text.Json.Nodes;
using Garvora.Pos.App.Design.Commands;
using Garvora.Pos.App.Design.Fit;
using Garvora.Pos.Design.Model;

namespace Garvora.Pos.App.Design.ListMode;

/// Куда перенести строку списка: зона и шаг.
public sealed record PosDesignMoveTarget(string Zone, PosDesignStep Step);

/// Строка списка: элемент, его место в зоне, видимость и шаги.
public sealed record PosDesignListRow(string Id, string Zone, int Index, int Count, bool Shown, bool Required, bool Money,
    PosDesignStep Toggle, PosDesignStep Up, PosDesignStep Down, IReadOnlyList<PosDesignMoveTarget> Moves,
    bool Overflow, bool OverflowPad, double? SmallMm)
{
    /// <summary>
    /// Kebab form of the element id, used as the tail of per-row identifiers.
    /// </summary>
    public string Tail => PosDesignEditRules.Kebab(Id);
    /// <summary>
    /// A row can be moved if at least one target zone offers an enabled step.
    /// </summary>
    public bool CanMove => Moves.Any(m => m.Step.Enabled);
    /// Первая причина, по которой переноса нет.
    public string? MoveRefuse => CanMove ? null : Moves.Select(m => m.Step.Refuse).FirstOrDefault(r => r is not null);
}

/// Группа списка: зона (или скрытые, Zone = "hidden") с её строками.
public sealed record PosDesignListGroup(string Zone, bool Hidden, IReadOnlyList<PosDesignListRow> Rows, PosDesignZoneFit Fit)
{
    public string JumpId => "pos-dm-list-jump-" + PosDesignEditRules.Kebab(Zone);
    public string AutomationId => "pos-dm-list-zone-" + PosDesignEditRules.Kebab(Zone);
}

/// Строка навигации списка: заголовок группы (Row = null) или строка группы.
public readonly record struct PosDesignListEntry(int Group, PosDesignListRow? Row)
{
    public bool IsHeader => Row is null;
}

/// Правила режима списка: группы по зонам, строки навигации, шаги фокуса.
public static class PosDesignListRules
{
    /// Зоны, где проверяется, вмещается ли всё на экран.
    public static readonly IReadOnlyList<string> FittedZones = ["menuBar", "ticketBar", "functionPad"];

    /// <summary>
    /// onScreen tells whether an id is currently visible, sizeOf gives its drawn size or null, and
    /// touch with dipPerMm feed the small-target check in PosDesignFit.SmallMm.
    /// </summary>
    public static IReadOnlyList<PosDesignListGroup> Build(PosDesignEditRules rules, Func<string, bool> onScreen,
        Func<string, (double W, double H)?> sizeOf, bool touch, double? dipPerMm)
    {
        // A design with no pad section gives an empty overflow list, so no row is marked
        // OverflowPad.
        var overflowPad = rules.Design.Pad?.Overflow ?? [];
        var groups = new List<PosDesignListGroup>();
        foreach (var (zone, order) in rules.Design.Zones)
        {
            var rows = order.Select(id => Row(rules, id, zone, true, onScreen, sizeOf, touch, dipPerMm, overflowPad)).ToList();
            // Only the three fitted zones get a real fit check; other zones just record their
            // on-screen ids with an empty second list.
            var fit = FittedZones.Contains(zone)
                ? PosDesignFit.ZoneFit(zone, order, onScreen)
                : new PosDesignZoneFit(zone, order.Where(onScreen).ToList(), []);
            groups.Add(new PosDesignListGroup(zone, false, rows, fit));
        }
        // Hidden ids whose zone ZoneOf cannot resolve are dropped from the hidden group.
        var hidden = rules.Design.Hidden.Select(id => (id, zone: rules.ZoneOf(id))).Where(h => h.zone is not null)
            .Select(h => Row(rules, h.id, h.zone!, false, onScreen, sizeOf, touch, dipPerMm, overflowPad)).ToList();
        // The hidden group is added even when empty; Entries skips it in that case.
        groups.Add(new PosDesignListGroup("hidden", true, hidden, new PosDesignZoneFit("hidden", [], [])));
        return groups;
    }

    /// <summary>
    /// Index is 1-based within the zone order, for example order [a, b, c] and id b give Index 2
    /// and Count 3. A hidden id absent from the order gets Index 0, because IndexOf returns -1.
    /// </summary>
    private static PosDesignListRow Row(PosDesignEditRules rules, string id, string zone, bool shown, Func<string, bool> onScreen,
        Func<string, (double W, double H)?> sizeOf, bool touch, double? dipPerMm, IReadOnlyList<string> overflowPad)
    {
        var a = rules.Inspect(id);
        var order = rules.Order(zone);
        var money = a?.Money == true;
        // A shown row uses Inspect's hide step. A hidden row asks rules.Try about a "show" op: a
        // non-null result is the refusal reason and gives a disabled step, and null gives an
        // enabled step carrying a fresh show op.
        var toggle = shown
            ? a?.Hide ?? PosDesignStep.None
            : rules.Try(new JsonObject { ["op"] = "show", ["id"] = id }) is { } refuse
                ? new PosDesignStep(null, refuse)
                : new PosDesignStep(new JsonObject { ["op"] = "show", ["id"] = id }, null);
        var size = sizeOf(id);
        // Up and Down are offered only for shown rows. Overflow is flagged only for a shown
        // element in menuBar or ticketBar that is not on screen. SmallMm is computed only when
        // sizeOf returned a size.
        return new PosDesignListRow(id, zone, order.ToList().IndexOf(id) + 1, order.Count, shown, a?.Required == true, money, toggle,
            shown ? a?.Prev ?? PosDesignStep.None : PosDesignStep.None,
            shown ? a?.Next ?? PosDesignStep.None : PosDesignStep.None,
            a?.Moves.Select(m => new PosDesignMoveTarget(m.Zone, m.Step)).ToList() ?? [],
            shown && FittedZones.Contains(zone) && zone != "functionPad" && !onScreen(id),
            overflowPad.Contains(id),
            size is { } s ? PosDesignFit.SmallMm(touch, dipPerMm, s.W, s.H, money) : null);
    }

    /// Строки навигации: заголовок каждой группы и строки развёрнутых групп (пустые скрытые опускаются).
    public static IReadOnlyList<PosDesignListEntry> Entries(IReadOnlyList<PosDesignListGroup> groups, IReadOnlySet<string> collapsed)
    {
        var list = new List<PosDesignListEntry>();
        for (var g = 0; g < groups.Count; g++)
        {
            // A collapsed group still contributes its header; only its rows are left out.
            if (groups[g].Hidden && groups[g].Rows.Count == 0) continue;
            list.Add(new PosDesignListEntry(g, null));
            if (collapsed.Contains(groups[g].Zone)) continue;
            list.AddRange(groups[g].Rows.Select(r => new PosDesignListEntry(g, r)));
        }
        return list;
    }

    /// Ключ фокуса строки: "zone:&lt;зона&gt;" для заголовка, id для строки.
    public static string Key(PosDesignListEntry e, IReadOnlyList<PosDesignListGroup> groups) =>
        e.Row?.Id ?? "zone:" + groups[e.Group].Zone;

    /// <summary>
    /// Linear search by focus key; returns -1 for a null key or a key no longer present, for
    /// example after its row moved into a collapsed group.
    /// </summary>
    public static int IndexOf(IReadOnlyList<PosDesignListEntry> entries, IReadOnlyList<PosDesignListGroup> groups, string? key)
    {
        if (key is null) return -1;
        for (var i = 0; i < entries.Count; i++)
            if (Key(entries[i], groups) == key) return i;
        return -1;
    }

    /// Следующая строка фокуса без перехода по кругу; без фокуса — первая или последняя.
    public static int Step(int count, int index, int delta)
    {
        if (count == 0) return -1;
        // With no current focus, a forward step lands on the first entry and a backward step on
        // the last. With count 5, delta -1 gives 4.
        if (index < 0) return delta > 0 ? 0 : count - 1;
        // Clamped at the ends: count 5, index 4, delta +1 stays at 4.
        return Math.Clamp(index + delta, 0, count - 1);
    }
}
