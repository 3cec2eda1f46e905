using System;
using System.Collections.Generic;
using Garvora.Pos.App.Design.Commands;
using Garvora.Pos.Design.Model;
using System.Linq;

namespace Garvora.Pos.App.Design.Blocks;

/// <summary>
/// Чисті правила редактора блоків: у якому рядку блок, який порядок
/// цього рядка, чи є сусід і як блок переміщується.
/// </summary>
public static partial class PosDesignBlockRules
{
    /// <summary>Рядок блоку в зоні з упорядкуванням рядами; null — зона без рядів або блок не належить рядку цієї зони.</summary>
    public static string? RowOf(string id, string zone)
    {
        var z = PosDesignCatalog.Zone(zone);
        // Only zones ordered by rows that carry a row map.
        if (z is not { Order: "rows", Rows: { } rows }) return null;
        var row = PosDesignCatalog.Element(id)?.Row;
        // The block's catalog row must exist in this zone and also list the block.
        return row is null || !rows.TryGetValue(row, out var ids) || !ids.Contains(id) ? null : row;
    }

    /// <summary>
    /// Порядок рядка в дизайні: збережений порядок (лише відомі блоки, без
    /// повторів), далі решта стандартних блоків у їхньому порядку.
    /// </summary>
    public static IReadOnlyList<string> RowOrder(PosScreenDesign d, string zone, string row)
    {
        var std = PosDesignCatalog.Zone(zone)?.Rows?.GetValueOrDefault(row) ?? Array.Empty<string>();
        var order = new List<string>();
        // Example: standard [a,b,c] with saved [c,x,c] gives [c,a,b]. The unknown x and the
        // repeated c are dropped.
        foreach (var id in PosDesignJson.Strings(d.Part?["rowOrder"]?[row]))
            if (std.Contains(id) && !order.Contains(id)) order.Add(id);
        foreach (var id in std) if (!order.Contains(id)) order.Add(id);
        return order;
    }

    /// <summary>
    /// Кроки «назад/вперед» для блоку: у фіксованій зоні — лише перевірка
    /// переміщення; у зоні з рядами — до сусіда серед видимих блоків рядка.
    /// </summary>
    public static PosDesignActions Adjust(PosDesignEditRules r, PosDesignActions a)
    {
        if (a.Kind != PosDesignTargetKind.Block) return a;
        var d = r.Design;
        if (PosDesignCatalog.Zone(a.Zone) is { Order: "fixed" })
        {
            // In a fixed zone, Prev and Next share one checked move to index 0. The step never
            // carries an op, only the reason Try returns.
            var bottom = r.Try(PosDesignOp.Move(a.Id, a.Zone, 0));
            var bottomStep = bottom is null or "noop" ? PosDesignStep.None : new PosDesignStep(null, bottom);
            return a with { Prev = a.Index > 1 ? bottomStep : PosDesignStep.None,
                            Next = a.Index < a.Count ? bottomStep : PosDesignStep.None };
        }
        var row = RowOf(a.Id, a.Zone);
        if (row is null) return a;
        var visible = VisibleRow(d, a.Zone, row).ToList();
        var at = visible.IndexOf(a.Id);
        // A block that is not visible in its row gets no row steps.
        if (at < 0) return a;
        // Місце вставки рахується в порядку рядка без цього блоку:
        // перед сусідом, коли рух назад, і після нього, коли вперед.
        var without = RowOrder(d, a.Zone, row).Where(x => x != a.Id).ToList();
        PosDesignStep step(int delta)
        {
            var j = at + delta;
            if (j < 0 || j >= visible.Count) return PosDesignStep.None;
            var before = without.IndexOf(visible[j]);
            var op = PosDesignOp.Move(a.Id, a.Zone, delta < 0 ? before : before + 1);
            var err = r.Try(op);
            // null means the move is allowed, and "noop" hides the step. Any other text is kept as
            // a step with no op.
            return err switch { null => new(op, null), "noop" => PosDesignStep.None,
                _ => new(null, err) };
        }
        // Index is 1-based among the visible blocks of the row.
        return a with { Prev = step(-1), Next = step(1), Index = at + 1, Count = visible.Count };
    }

    /// <summary>
    /// Листи властивостей блоку; порожньо — блок без листів.
    /// </summary>
    public static IReadOnlyList<PosDesignSheetKind> PropsOf(string id) => id switch
    {
        "catalogGrid" => new[] { PosDesignSheetKind.Catalog, PosDesignSheetKind.Geometry },
        "ticketLines" => new[] { PosDesignSheetKind.ListView, PosDesignSheetKind.Geometry },
        _ => Array.Empty<PosDesignSheetKind>()
    };

    /// <summary>
    /// Every kind except Geometry shares one action id.
    /// </summary>
    public static string ActId(PosDesignSheetKind k)
        => k == PosDesignSheetKind.Geometry ? "pos-dm-act-geometry" : "pos-dm-act-props";

    /// <summary>
    /// Старі automation-id елементів екрана → ідентифікатори блоків каталогу.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Aliases { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["pos-search"] = "search",
            ["pos-open-scan"] = "scan",
            ["pos-category-strip"] = "categoryStrip",
            ["pos-category-trail"] = "categoryStrip",
            ["pos-quick-menu"] = "quickMenu",
            ["pos-numpad-block"] = "numpad",
            ["pos-guest-count"] = "guestCount",
            ["pos-guest-bar"] = "guestAssign",
            ["pos-table-button"] = "table",
            ["pos-order-type-toggle"] = "orderType",
            ["pos-chip-service-mode"] = "serviceMode",
            ["pos-credit-chip"] = "creditAvailable",
            ["pos-hall-chip"] = "hallPanel",
            ["pos-upsell"] = "upsell",
            ["pos-order-notes"] = "orderNote",
            ["pos-favorite-dock"] = "favoriteDock",
            ["pos-ticket-pane"] = "ticketLines",
        };
}
