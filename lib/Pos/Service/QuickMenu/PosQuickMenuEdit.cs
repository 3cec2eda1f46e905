using Garvora.Orders.Hall;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Service.QuickMenu;

/// <summary>Редактор быстрого меню: предел вкладок и ширина кнопок строки плитки.</summary>
public static class PosQuickMenuEdit
{
    /// <summary>Больше вкладок быстрого меню у точки не бывает.</summary>
    public const int MaxTabs = 6;

    public const double TileArrow = 44;
    public const double TileAction = 96;
    public const double TileActionWide = 132;

    /// <summary>Сколько вкладок можно показать при <paramref name="count"/> заведённых: не больше <see cref="MaxTabs"/>.</summary>
    public static int TabCap(int count) => Math.Min(Math.Max(count, 1), MaxTabs);
}

/// <summary>Какой список редактора: строки вкладки или плитки точки.</summary>
public enum PosQmListItems { Items, Quick }

/// <summary>Перенос строки списка с места <paramref name="From"/> на место <paramref name="To"/>.</summary>
public sealed record PosQuickMove(PosQmListItems List, int From, int To);

/// <summary>Переносы строк вкладок и плиток быстрого меню.</summary>
public static class PosQuickMenuMove
{
    /// <summary>Шаг переноса строки вкладки кнопкой списка: на одно место выше.</summary>
    public const int MoveStep = -1;

    /// <summary>Перенос в списке из <paramref name="count"/> строк на <paramref name="delta"/> мест; null — за краем.</summary>
    public static PosQuickMove? Move(PosQmListItems list, int count, int index, int delta)
    {
        var to = index + delta;
        return index < 0 || index >= count || to < 0 || to >= count || delta == 0 ? null : new PosQuickMove(list, index, to);
    }

    /// <summary>Список, где строка <paramref name="move"/> перенесена (тот же список, если перенос за краем).</summary>
    public static List<T> Apply<T>(IReadOnlyList<T> items, PosQuickMove move)
    {
        var list = items.ToList();
        if (move.From >= list.Count || move.To >= list.Count) return list;
        var x = list[move.From];
        list.RemoveAt(move.From);
        list.Insert(move.To, x);
        return list;
    }

    /// <summary>
    /// Переносит плитку одной записью: в файле точки плитка <paramref name="tiles"/>[From] встаёт на место плитки
    /// [To] (по id, так что плитки, добавленные другой кассой, не мешают); после записи так же меняется и
    /// <paramref name="tiles"/>. Отдаёт вид итога записи; "None" — переносить нечего.
    /// </summary>
    public static async Task<string> AtomicQuickMove(List<PosQuickTile> tiles, PosQuickMove? move,
        Func<Func<IReadOnlyList<IReadOnlyList<string>>, IReadOnlyDictionary<string, PosQuickTile>, QuickMenuEdit>, Task<string>> write)
    {
        if (move is not { List: PosQmListItems.Quick } m || m.From >= tiles.Count || m.To >= tiles.Count) return "None";
        var (from, to) = (tiles[m.From].Id, tiles[m.To].Id);
        var kind = await write((tabs, all) =>
        {
            var ids = all.Keys.ToList();
            var (i, j) = (ids.IndexOf(from), ids.IndexOf(to));
            if (i < 0 || j < 0) return new QuickMenuEdit(tabs, null);
            var moved = Apply(ids, new PosQuickMove(PosQmListItems.Quick, i, j));
            return new QuickMenuEdit(tabs, moved.ToDictionary(id => id, id => all[id], StringComparer.Ordinal));
        });
        if (kind == nameof(QuickMenuSaveKind.Written))
        {
            var moved = Apply(tiles, m);
            tiles.Clear();
            tiles.AddRange(moved);
        }
        return kind;
    }

    /// <summary>
    /// Куда добавить товар: первая вкладка, где его ещё нет и есть место (не больше <see cref="PosQuickTileSave.TabMax"/>);
    /// без вкладок — первая; null — места нет или товар уже на всех.
    /// </summary>
    public static int? Plan(IReadOnlyList<IReadOnlyList<string>> tabs, string itemId)
    {
        if (tabs.Count == 0) return 0;
        for (var i = 0; i < tabs.Count; i++)
            if (!tabs[i].Contains(itemId) && tabs[i].Count < PosQuickTileSave.TabMax) return i;
        return null;
    }
}

/// <summary>Что показывает список редактора: поиск, вкладок, прайс-лист точки и сколько найдено.</summary>
public sealed record PosQmListModel(string Query, int Tabs, string? PriceList, int Found)
{
    public static PosQmListModel Make(string? query, int tabs, string? priceList, int found) =>
        new((query ?? "").Trim(), tabs, string.IsNullOrWhiteSpace(priceList) ? null : priceList.Trim(), Math.Max(0, found));
}

/// <summary>
/// Меню для редактора: строки вкладок (<see cref="Lines"/>) и товары меню по id с их категорией (<see cref="All"/>,
/// по вкладке; строки-плитки туда не входят); Catalog — меню с прайс-листом, по которому показаны цены.
/// </summary>
public sealed record PosQuickMenuLoad(string[][] Lines, IDictionary<string, (string Cat, CdnMenuItem Item)>[] All, string Catalog, int QuickCount);

public static class PosQuickMenuCatalog
{
    /// <summary>
    /// Строки каждой вкладки и товары меню: сначала товары категорий (первая категория товара), затем строки
    /// вкладок, которых нет в категориях, если меню их знает (<paramref name="itemById"/>). Неизвестные строки
    /// остаются в вкладке, но без товара.
    /// </summary>
    public static PosQuickMenuLoad Load(IReadOnlyList<PosQuickMenuTab> tabs, int quickCount, IReadOnlyList<CdnCategory> categories,
        Func<string, CdnMenuItem?> itemById, string catalog)
    {
        var items = new Dictionary<string, (string Cat, CdnMenuItem Item)>(StringComparer.Ordinal);
        foreach (var c in categories)
            foreach (var i in c.Items)
                items.TryAdd(i.Id, (c.Id, i));
        foreach (var row in tabs.SelectMany(t => t.Rows).Where(r => PosQuickTiles.IdOf(r) is null && !items.ContainsKey(r)))
            if (itemById(row) is { } item) items[row] = (item.CategoryId, item);
        return new PosQuickMenuLoad(tabs.Select(t => t.Rows.ToArray()).ToArray(), tabs.Select(_ => (IDictionary<string, (string, CdnMenuItem)>)items).ToArray(),
            catalog, quickCount);
    }
}

/// <summary>Команды быстрого меню: почему «в быстрое меню» сейчас недоступна.</summary>
public static class PosQuickMenuCommands
{
    public enum Why
    {
        None,
        /// <summary>Меню меняет только администратор зала.</summary>
        NoSave,
        /// <summary>В чеке нет строки для плитки.</summary>
        NoLine,
        /// <summary>Весовая строка плиткой не сохраняется.</summary>
        Weight,
        /// <summary>Нет сети: файл точки не записать.</summary>
        Offline,
    }

    public static Why WhySave(PosCommandContext c) =>
        !c.CanHallAdmin ? Why.NoSave : !c.Is("quickMenu.target") ? Why.NoLine : c.Is("quickMenu.weight") ? Why.Weight : Why.None;
}

/// <summary>Признаки команд, которые экран проверяет сам.</summary>
public static class PosCommandFacts
{
    /// <summary>Можно ли записать правку быстрого меню: права администратора зала и сеть.</summary>
    public static PosQuickMenuCommands.Why WhyQmSave(PosCommandContext c) =>
        !c.CanHallAdmin ? PosQuickMenuCommands.Why.NoSave : !c.Online ? PosQuickMenuCommands.Why.Offline : PosQuickMenuCommands.Why.None;
}
