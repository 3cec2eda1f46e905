namespace Garvora.Pos.Controller;

/// <summary>Выдача резерва: зарезервированный товар добавляется строкой в открытый чек.</summary>
public sealed partial class PosOrderController
{
    /// <summary>
    /// Добавляет товар резерва (с его вариантом) в открытый чек; весовой — строкой с весом резерва.
    /// false — товара нет в меню, чек не открыт или строка не добавилась.
    /// </summary>
    public Task<bool> AddReservedLineAsync(string itemId, string? variantId, double qty, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (MenuItem(itemId) is not { } item || !(qty > 0)) return Task.FromResult(false);
        var variants = new Dictionary<string, string>();
        if (variantId is not null && item.VariantGroups.FirstOrDefault(g => g.Variants.Any(v => v.Id == variantId)) is { } group)
            variants[group.Id] = variantId;
        var before = Taking.Value.Lines;
        var byWeight = item.SoldByWeight == true;
        AddLine(item, variants, [], byWeight ? 1 : (int)Math.Max(1, Math.Round(qty)), byWeight, byWeight ? qty : null, false, null);
        return Task.FromResult(!ReferenceEquals(before, Taking.Value.Lines));
    }
}
