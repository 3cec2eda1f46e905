using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Service.QuickMenu;

/// <summary>Почему строку чека нельзя сохранить плиткой.</summary>
public enum PosQuickTileLineBlock { None, Weight }

/// <summary>Почему плитку не поставить на вкладку: вкладка заполнена или плиток у точки уже предел.</summary>
public enum PosQuickTileSaveResult { Full, Limit }

/// <summary>Вкладка быстрого меню: номер с единицы (Id), подпись "★n" и её строки (id товаров и "qt:id" плиток).</summary>
public sealed record PosQuickMenuTab(string Id, string Name, List<string> Rows)
{
    public int Count => Rows.Count;
}

/// <summary>
/// Итог постановки плитки на вкладку: новые вкладки и плитки (Ok), или причина отказа; Replaced — такая же плитка
/// (тот же товар и выбор) на вкладке уже была и обновлена на месте; Id — id плитки.
/// </summary>
public sealed record PosQuickTilePlacement(bool Ok, IReadOnlyList<IReadOnlyList<string>> Tabs,
    IReadOnlyDictionary<string, PosQuickTile> Tiles, PosQuickTileSaveResult? Reason, bool Replaced, string? Id);

/// <summary>Правила сохранения строки чека плиткой быстрого меню.</summary>
public static class PosQuickTileSave
{
    /// <summary>Строк на вкладке не больше этого.</summary>
    public const int TabMax = 24;

    /// <summary>Ключ текста отказа (таблица строк кассы), когда меню меняет только администратор зала.</summary>
    public const string NoRightKey = "PosQuickTileNoRight";

    /// <summary>Строка, которую команда сохранит: выбранная, иначе последняя строка чека; null — строк нет.</summary>
    public static TicketLine? TargetLine(IReadOnlyList<TicketLine> lines, string? selectedLineId) =>
        (selectedLineId is null ? null : lines.FirstOrDefault(l => l.LineId == selectedLineId))
        ?? lines.LastOrDefault(l => !l.IsCompanion);

    /// <summary>Что мешает сохранить строку: весовую (вес у каждой продажи свой) — нельзя.</summary>
    public static PosQuickTileLineBlock LineBlock(TicketLine? line) =>
        line is { SoldByWeight: true } ? PosQuickTileLineBlock.Weight : PosQuickTileLineBlock.None;

    /// <summary>Вкладки быстрого меню; без вкладок — одна пустая, чтобы первая плитка было куда встать.</summary>
    public static IReadOnlyList<PosQuickMenuTab> Tabs(IReadOnlyList<IReadOnlyList<string>> tabs)
    {
        var list = tabs.Select((rows, i) => new PosQuickMenuTab((i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
            "★" + (i + 1).ToString(System.Globalization.CultureInfo.CurrentCulture), [.. rows])).ToList();
        if (list.Count == 0) list.Add(new PosQuickMenuTab("1", "★1", []));
        return list;
    }

    /// <summary>Выбранное в строке одной строкой ("сироп, без сахара"); "" — ничего.</summary>
    public static string Summary(TicketLine line) => line.OptionsText();

    /// <summary>У строки есть код маркировки или серийный номер — в плитку они не переходят.</summary>
    public static bool HasMarks(TicketLine line) => line.IsMarked || !string.IsNullOrEmpty(line.SerialNumber);

    /// <summary>Ключ текста отказа (<see cref="NoRightKey"/>); null — сохранять можно.</summary>
    public static string? Denied(bool canHallAdmin) => canHallAdmin ? null : NoRightKey;

    /// <summary>
    /// Подписи плитки по языкам: введённая подпись под языком кассы; подпись, совпадающая с одним из имён товара
    /// (без регистра и пробелов по краям), своей не считается — тогда плитка берёт имя из меню на любом языке.
    /// </summary>
    public static IReadOnlyDictionary<string, string> LabelTranslations(string typed, string? locale, IReadOnlyList<string> names)
    {
        var label = typed.Trim();
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        if (label.Length == 0 || names.Any(n => string.Equals(n.Trim(), label, StringComparison.OrdinalIgnoreCase))) return map;
        map[string.IsNullOrEmpty(locale) ? "ru" : locale] = label;
        return map;
    }

    /// <summary>
    /// Плитка из строки чека: товар, варианты, добавки, модификаторы, выбор комбо и количество 1..99; подпись —
    /// введённая, если она своя. null — строку сохранить нельзя (весовая или без товара).
    /// </summary>
    public static PosQuickTile? FromLine(TicketLine line, string? categoryId, string typed,
        IReadOnlyDictionary<string, string> labels, int quantity, DateTimeOffset now)
    {
        if (line.ItemId.Length == 0 || LineBlock(line) != PosQuickTileLineBlock.None) return null;
        return new PosQuickTile
        {
            ItemId = line.ItemId,
            CategoryId = categoryId,
            Label = labels.Count > 0 ? typed.Trim() : "",
            Labels = labels,
            Quantity = PosQuickTiles.ClampQty(quantity),
            Variants = line.Variants,
            Addons = line.Addons,
            Modifiers = line.Modifiers,
            Combo = line.ComboSelections,
            Summary = Summary(line),
            SavedAt = now,
        };
    }

    /// <summary>
    /// Ставит плитку в конец вкладки <paramref name="tab"/>. Такая же плитка (товар и весь выбор) на этой вкладке
    /// обновляется на месте (подпись, количество). Иначе нужна свободная строка вкладки (не больше
    /// <paramref name="max"/>) и место среди плиток точки (<see cref="PosQuickTiles.Size"/>).
    /// </summary>
    public static PosQuickTilePlacement Place(IReadOnlyList<IReadOnlyList<string>> tabs, IReadOnlyDictionary<string, PosQuickTile> tiles,
        int tab, PosQuickTile tile, int max)
    {
        var next = tabs.Select(t => t.ToList()).ToList();
        while (next.Count <= tab) next.Add([]);
        var all = new Dictionary<string, PosQuickTile>(tiles, StringComparer.Ordinal);
        var same = next[tab].Select(PosQuickTiles.IdOf).OfType<string>()
            .FirstOrDefault(id => all.TryGetValue(id, out var t) && SameChoice(t, tile));
        if (same is not null)
        {
            all[same] = tile with { Id = same };
            return new PosQuickTilePlacement(true, next, all, null, true, same);
        }
        if (next[tab].Count >= max) return new PosQuickTilePlacement(false, tabs, tiles, PosQuickTileSaveResult.Full, false, null);
        if (all.Count >= PosQuickTiles.Size) return new PosQuickTilePlacement(false, tabs, tiles, PosQuickTileSaveResult.Limit, false, null);
        var id = NewId(all);
        all[id] = tile with { Id = id };
        next[tab].Add(PosQuickTiles.RowOf(id));
        return new PosQuickTilePlacement(true, next, all, null, false, id);
    }

    /// <summary>Тот же товар и тот же выбор (порядок добавок и опций не важен).</summary>
    private static bool SameChoice(PosQuickTile a, PosQuickTile b) =>
        a.ItemId == b.ItemId
        && a.Variants.Count == b.Variants.Count && a.Variants.All(v => b.Variants.GetValueOrDefault(v.Key) == v.Value)
        && a.Addons.Order().SequenceEqual(b.Addons.Order())
        && Flat(a).SequenceEqual(Flat(b))
        && a.Combo.Select(c => c.Slot + "=" + c.ItemId).Order().SequenceEqual(b.Combo.Select(c => c.Slot + "=" + c.ItemId).Order());

    private static IEnumerable<string> Flat(PosQuickTile t) =>
        t.Modifiers.SelectMany(m => m.Value.Select(o => m.Key + ":" + o)).Order();

    private static string NewId(IReadOnlyDictionary<string, PosQuickTile> tiles)
    {
        var n = tiles.Count + 1;
        while (tiles.ContainsKey("t" + n)) n++;
        return "t" + n;
    }
}
