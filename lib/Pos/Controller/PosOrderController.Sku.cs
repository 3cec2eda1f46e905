using Garvora.Core.Money;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Controller;

/// <summary>SKU: товары с матрицей вариантов (размер, цвет) со своими ценами и штрихкодами.</summary>
public sealed partial class PosOrderController
{
    private IReadOnlyDictionary<string, PosSkuProduct>? _products;
    private Task? _productsLoad;

    /// <summary>Есть ли у товара матрица SKU. Первый вызов начинает загрузку матриц и отвечает false, пока её нет.</summary>
    public bool HasSkuMatrix(string itemId)
    {
        if (_products is null) WarmProducts();
        return _products?.TryGetValue(itemId, out var p) == true && p.Variants.Count > 0;
    }

    /// <summary>Загружает матрицы SKU, если ещё не загружены.</summary>
    internal Task WarmSkusAsync() => WarmProducts();

    private Task WarmProducts()
    {
        if (_services.Products is not { } source) return Task.CompletedTask;
        return _productsLoad ??= LoadProductsAsync(source);
    }

    private async Task LoadProductsAsync(IProductsSource source)
    {
        try
        {
            _products = await source.LoadAsync(CancellationToken.None);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _options.OnError?.Invoke(e, "матрицы SKU");
            _productsLoad = null;
        }
    }

    /// <summary>Выбор SKU товара; null — у товара нет матрицы или матрицы не загрузились.</summary>
    public async Task<PosSkuPickData?> SkuPickDataAsync(string itemId, CancellationToken ct)
    {
        await WarmProducts().WaitAsync(ct);
        return _products?.GetValueOrDefault(itemId) is { Variants.Count: > 0 } p ? PosSkuPick.DataOf(p) : null;
    }

    /// <summary>SKU можно сменить у новой штучной строки товара с матрицей.</summary>
    public bool SkuLineEditable(TicketLine line) =>
        !line.SoldByWeight && !line.IsCompanion && Taking.Value.Lines.Any(l => l.LineId == line.LineId) && HasSkuMatrix(line.ItemId);

    /// <summary>Меняет SKU новой строки: вариант, подпись и цена единицы SKU.</summary>
    public Task<LineEditResult> ChangeLineSkuAsync(string lineId, PosSkuChoice choice, CancellationToken ct)
    {
        if (Taking.Value.Lines.FirstOrDefault(l => l.LineId == lineId) is not { } line || MenuItem(line.ItemId) is not { } item)
            return Task.FromResult(new LineEditResult(LineEditOutcome.NotFound));
        EditLine(lineId, l => l with
        {
            VariantId = choice.VariantId,
            Name = string.IsNullOrEmpty(choice.Label) ? item.Name : item.Name + " · " + choice.Label,
            ItemPrice = MoneyMath.Round(choice.Price),
        });
        return Task.FromResult(new LineEditResult(LineEditOutcome.Done));
    }

    /// <summary>Товар и SKU по штрихкоду SKU (после загрузки матриц).</summary>
    public (Orders.Hall.CdnMenuItem Item, PosSkuVariant Sku)? SkuByCode(string code)
    {
        foreach (var p in _products?.Values ?? [])
        {
            if (PosSkuPick.ByCode(p, code) is { } v && MenuItem(p.ItemId) is { } item) return (item, v);
        }
        return null;
    }
}
