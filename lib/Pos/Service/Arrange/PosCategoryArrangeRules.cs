using Garvora.Orders.Hall;
using Garvora.Pos.Controller;
using Garvora.Pos.Host;

namespace Garvora.Pos.Service.Arrange;

/// <summary>Правила раскладки категорий на экране заказа: порядок меню под слоями и места для переноса.</summary>
public static class PosCategoryArrangeRules
{
    /// <summary>Подпись слоёв: меняется, когда меняется хоть один порядок.</summary>
    public static string Key(IReadOnlyList<IReadOnlyDictionary<string, IReadOnlyList<string>>>? layers) =>
        layers is null ? "" : string.Join("/", layers.Select(l =>
            string.Join(";", l.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + ":" + string.Join(",", p.Value)))));

    /// <summary>
    /// Меню чека с категориями в порядке слоёв: у каждого родителя решает верхний слой, который его называет;
    /// не названные им категории идут за названными в порядке меню.
    /// </summary>
    public static TakingUi Order(TakingUi ui, IReadOnlyList<IReadOnlyDictionary<string, IReadOnlyList<string>>>? layers)
    {
        if (layers is not { Count: > 0 }) return ui;
        int Rank(CdnCategory c)
        {
            var parent = c.ParentId ?? "";
            for (var i = layers.Count - 1; i >= 0; i--)
                if (layers[i].TryGetValue(parent, out var ids))
                {
                    var at = ids.ToList().IndexOf(c.Id);
                    return at < 0 ? int.MaxValue : at;
                }
            return int.MaxValue;
        }
        return ui with
        {
            Categories = ui.Categories.OrderBy(Rank).ToList(),
            CategoryNodes = ui.CategoryNodes.OrderBy(Rank).ToList(),
        };
    }

    /// <summary>Id соседей уровня <paramref name="parent"/> в показанном порядке.</summary>
    public static IReadOnlyList<string> Siblings(TakingMenuArea area, string parent) =>
        area.Nav.Children(parent).Select(c => c.Id).ToList();

    /// <summary>Место <paramref name="target"/> среди соседей для переносимой <paramref name="picked"/>; null — они на разных уровнях.</summary>
    public static int? PlaceAt(TakingMenuArea area, string picked, string target)
    {
        var parent = area.Tree.ParentOrRoot(picked);
        if (picked == target || area.Tree.ParentOrRoot(target) != parent) return null;
        var at = Siblings(area, parent).ToList().IndexOf(target);
        return at < 0 ? null : at;
    }
}
