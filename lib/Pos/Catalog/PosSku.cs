using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Auth.Storage;
using Garvora.Sync;

namespace Garvora.Pos.Catalog;

/// <summary>Вариант товара со своим артикулом (SKU): подпись, короткая подпись, группа, цена, штрихкод, цвет.</summary>
public sealed record PosSkuVariant(string Id, string Label, string Short, string? Group, double Price, string? Barcode, string? SwatchHex);

/// <summary>Товар с матрицей SKU.</summary>
public sealed record PosSkuProduct(string ItemId, string Name, IReadOnlyList<PosSkuVariant> Variants);

/// <summary>Выбор SKU на экране.</summary>
public sealed record PosSkuChoice(string VariantId, string Label, string Short, string? Group, double Price, string? SwatchHex);

/// <summary>Что показывает выбор SKU: товар, его выборы и название.</summary>
public sealed record PosSkuPickData(PosSkuProduct Item, IReadOnlyList<PosSkuChoice> Choices, string Name);

/// <summary>Что делает нажатие на товар с матрицей: обычное окно опций, сразу единственный SKU или выбор SKU.</summary>
public enum PosSkuTapMode
{
    Options,
    Single,
    Pick,
}

/// <summary>Правила выбора SKU.</summary>
public static class PosSkuPick
{
    /// <summary>Без вариантов — окно опций; один — сразу он (кроме правки строки); иначе выбор, если так настроено
    /// (<paramref name="pickOnTap"/>) или правится строка.</summary>
    public static PosSkuTapMode TapMode(PosSkuProduct item, bool pickOnTap, bool editing) =>
        item.Variants.Count == 0 ? PosSkuTapMode.Options
        : item.Variants.Count == 1 && !editing ? PosSkuTapMode.Single
        : pickOnTap || editing ? PosSkuTapMode.Pick
        : PosSkuTapMode.Options;

    public static PosSkuVariant? ByCode(PosSkuProduct item, string code) =>
        item.Variants.FirstOrDefault(v => !string.IsNullOrEmpty(v.Barcode) && v.Barcode == code.Trim());

    public static PosSkuPickData DataOf(PosSkuProduct item) => new(item,
        item.Variants.Select(v => new PosSkuChoice(v.Id, v.Label, v.Short, v.Group, v.Price, v.SwatchHex)).ToList(), item.Name);

    /// <summary>Выборы по группам в порядке появления; без группы — одна группа без заголовка.</summary>
    public static IReadOnlyList<(string? Title, IReadOnlyList<PosSkuChoice> Choices)> Groups(IReadOnlyList<PosSkuChoice> choices) =>
        choices.GroupBy(c => c.Group).Select(g => (g.Key, (IReadOnlyList<PosSkuChoice>)g.ToList())).ToList();
}

/// <summary>Матрицы SKU владельца (users/{owner}/products.json): {"products": [{"itemId", "name", "variants": [
/// {"id", "label", "short", "group", "price", "barcode", "swatch"}]}]}. Файла нет — матриц нет.</summary>
public sealed class ProductsRepository(IS3Storing storage, SessionManager sessions)
{
    public async Task<IReadOnlyDictionary<string, PosSkuProduct>> ReadAsync(CancellationToken ct)
    {
        var owner = await sessions.CurrentOwnerIdAsync(ct) ?? throw new InvalidOperationException("нет входа");
        string json;
        try
        {
            json = await storage.DownloadTextAsync((await sessions.BrandAsync(ct)).DataBucket, $"users/{owner}/products.json", ct);
        }
        catch (HttpRequestException e) when (StorageErrors.IsNotFound(e))
        {
            return new Dictionary<string, PosSkuProduct>();
        }
        var list = new Dictionary<string, PosSkuProduct>(StringComparer.Ordinal);
        foreach (var p in (JsonNode.Parse(json)?["products"] as JsonArray ?? []).OfType<JsonObject>())
        {
            if ((string?)p["itemId"] is not { Length: > 0 } id) continue;
            var variants = (p["variants"] as JsonArray ?? []).OfType<JsonObject>()
                .Where(v => (string?)v["id"] is { Length: > 0 })
                .Select(v => new PosSkuVariant((string)v["id"]!, (string?)v["label"] ?? "", (string?)v["short"] ?? (string?)v["label"] ?? "",
                    (string?)v["group"], (double?)v["price"] ?? 0, (string?)v["barcode"], (string?)v["swatch"]))
                .ToList();
            list[id] = new PosSkuProduct(id, (string?)p["name"] ?? "", variants);
        }
        return list;
    }
}

/// <summary>Матрицы SKU для контроллера заказа.</summary>
public sealed class ProductsRepositorySource(ProductsRepository repository) : Controller.IProductsSource
{
    public Task<IReadOnlyDictionary<string, PosSkuProduct>> LoadAsync(CancellationToken ct) => repository.ReadAsync(ct);
}
