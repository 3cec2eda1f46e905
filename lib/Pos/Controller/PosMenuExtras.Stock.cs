using Garvora.Pos.Catalog;

namespace Garvora.Pos.Controller;

public sealed partial record PosMenuExtras
{
    /// <summary>Остатки на плитках меню (menuExtras "stockOnTile": "off" | "low" | "all", см. <see cref="PosTileStock.ModeOf"/>).</summary>
    public PosStockOnTileMode StockOnTile { get; init; }
}

public sealed partial class PosOrderController
{
    private (object? Menu, object? Products, InventoryIndex Index)? _inventory;

    /// <summary>
    /// Ключи склада товаров меню: ключ товара — его штрихкод, без него — id; у товаров с матрицей SKU — ещё id SKU.
    /// Индекс один на меню и загруженные матрицы (тот же объект, пока они те же).
    /// </summary>
    public async Task<InventoryIndex> CatalogIndexAsync(CancellationToken ct)
    {
        await WarmProducts().WaitAsync(ct);
        var menu = _menu;
        var products = _products;
        if (_inventory is { } had && ReferenceEquals(had.Menu, menu) && ReferenceEquals(had.Products, products)) return had.Index;
        var byItem = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in menu?.Items ?? [])
            byItem.TryAdd(item.Id, string.IsNullOrWhiteSpace(item.Barcode) ? item.Id : item.Barcode);
        var skus = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        foreach (var p in products?.Values ?? [])
            if (p.Variants.Count > 0) skus[p.ItemId] = p.Variants.Select(v => v.Id).ToList();
        var index = new InventoryIndex(byItem, skus);
        _inventory = (menu, products, index);
        return index;
    }
}
