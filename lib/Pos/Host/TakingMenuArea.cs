using Garvora.Orders.Hall;

namespace Garvora.Pos.Host;

/// <summary>Полоса категорий над товарами: нет, плоская (категории одного уровня) или по уровням дерева.</summary>
public enum CategoryStripKind
{
    None,
    Hidden,
    Flat,
    Levels,
}

/// <summary>Дерево категорий меню: родитель каждой ("" — верхний уровень).</summary>
public sealed class CategoryTree(IReadOnlyDictionary<string, string> parents)
{
    public string ParentOrRoot(string id) => parents.GetValueOrDefault(id, "");
}

/// <summary>Навигация по дереву: дети уровня (в порядке меню, без пустых ветвей), свои товары и путь.</summary>
public sealed class CategoryNav
{
    private readonly IReadOnlyList<CdnCategory> _all;

    public CategoryNav(IReadOnlyList<CdnCategory> all)
    {
        _all = all;
        ById = all.GroupBy(c => c.Id, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
    }

    public IReadOnlyDictionary<string, CdnCategory> ById { get; }

    /// <summary>Категории уровня ("" — верхний), у которых в ветви есть товары.</summary>
    public IReadOnlyList<CdnCategory> Children(string parentId) =>
        _all.Where(c => (c.ParentId ?? "") == parentId && c.Id != parentId && SubtreeCount(c.Id) > 0).ToList();

    public bool HasChildren(string id) => Children(id).Count > 0;

    public int OwnCountOf(string id) => ById.GetValueOrDefault(id)?.Items.Count ?? 0;

    /// <summary>Категории ветви с товарами: сама и все потомки, в порядке меню.</summary>
    public IReadOnlyList<CdnCategory> Leaves(string id) =>
        [.. (ById.GetValueOrDefault(id) is { Items.Count: > 0 } self ? [self] : Array.Empty<CdnCategory>()),
         .. Children(id).SelectMany(c => Leaves(c.Id))];

    public int SubtreeCount(string id) =>
        OwnCountOf(id) + _all.Where(c => (c.ParentId ?? "") == id && c.Id != id).Sum(c => SubtreeCount(c.Id));

    /// <summary>Путь от верхнего уровня до категории включительно.</summary>
    public IReadOnlyList<CdnCategory> Trail(CategoryTree tree, string id)
    {
        var trail = new List<CdnCategory>();
        for (var at = id; at != "" && ById.TryGetValue(at, out var c) && trail.All(x => x.Id != at); at = tree.ParentOrRoot(at))
            trail.Insert(0, c);
        return trail;
    }

    /// <summary>Уровень, который показывает полоса: сама категория, если у неё есть дети, иначе её родитель.</summary>
    public string LevelIdFor(CategoryTree tree, string activeId) =>
        activeId == "" || HasChildren(activeId) ? activeId : tree.ParentOrRoot(activeId);
}

/// <summary>Плитки перехода в режиме уровней: «назад», подкатегории уровня и «все» уровня с числом товаров.</summary>
public sealed record DrillLevel(bool ShowBack, IReadOnlyList<CdnCategory> Kids, int? AllInLevelCount);

/// <summary>
/// Что показывает меню экрана: выбранная категория ("" — всё меню), показывать ли всю её ветвь, категории с
/// товарами для показа, навигация и полоса категорий.
/// </summary>
public sealed record TakingMenuArea(
    string ActiveId,
    bool SubtreeOn,
    IReadOnlyList<CdnCategory> Shown,
    bool ShowHeaders,
    CategoryNav Nav,
    CategoryTree Tree,
    DrillLevel Drill,
    CategoryStripKind Strip,
    bool ShowTrail,
    string? FlatCategoryId);
