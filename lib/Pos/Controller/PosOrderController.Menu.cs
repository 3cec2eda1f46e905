using Garvora.Orders.Hall;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
    private (CdnMenu Menu, IReadOnlyDictionary<string, string> Names)? _tileNames;

    /// <summary>
    /// Имена для подписей плиток быстрого меню: id товара, варианта, добавки или модификатора меню точки → его имя
    /// (первое, если id повторяется). Без меню — пусто. Считается один раз на меню.
    /// </summary>
    public IReadOnlyDictionary<string, string> QuickTileNames
    {
        get
        {
            if (_menu is not { } menu) return new Dictionary<string, string>(StringComparer.Ordinal);
            if (_tileNames is { } cached && ReferenceEquals(cached.Menu, menu)) return cached.Names;
            var names = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var item in menu.Items)
            {
                names.TryAdd(item.Id, item.Name);
                foreach (var v in item.VariantGroups.SelectMany(g => g.Variants)) names.TryAdd(v.Id, v.Name);
                foreach (var a in item.Addons) names.TryAdd(a.Id, a.Name);
                foreach (var o in item.Modifiers.SelectMany(g => g.Options)) names.TryAdd(o.Id, o.Name);
            }
            _tileNames = (menu, names);
            return names;
        }
    }
}
