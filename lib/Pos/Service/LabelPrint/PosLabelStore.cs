/*
 * Reads and writes a location's label data in object storage: products come from the location's
 * menu.json, while the template, the printed tally, the shelf-life list and the saved templates
 * share one labels.json. Every path comes from BaseAsync, which asks for the owner and location on
 * each call. Each save reads the whole labels.json, replaces one section and writes the whole
 * object back, so sections it does not touch keep their stored values. LoadAsync also refreshes
 * the templates cache that Templates reads, so Templates returns nothing until a load or a
 * template save has run.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Garvora.Orders.Hall;
using Garvora.Sync;

namespace Garvora.Pos.Service.LabelPrint;

/// <summary>
/// Этикетки точки в хранилище данных: товары — из меню точки (users/{owner}/locations/{loc}/menu.json), шаблон и
/// что напечатано — в users/{owner}/locations/{loc}/labels.json ({"settings": …, "printed": {область: {ключ: цена}}}).
/// Точки нет — общий файл users/{owner}/labels.json.
/// </summary>
public sealed partial class PosLabelStore
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the enum converter stores
    /// values as camelCase strings, e.g. LabelTemplate.Warehouse as "warehouse". The same options
    /// serve every section of labels.json.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private readonly IS3Storing _storage;
    private readonly Func<string> _bucket;
    /// <summary>
    /// Asked anew on every path build; a null result means no signed-in owner, and BaseAsync
    /// throws.
    /// </summary>
    private readonly Func<CancellationToken, Task<string?>> _owner;
    private readonly Func<string?> _location;

    /// <summary>
    /// Without a location function, every path falls back to the owner-wide folder.
    /// </summary>
    public PosLabelStore(IS3Storing storage, Func<string> bucket, Func<CancellationToken, Task<string?>> owner,
        Func<string?>? location = null)
    {
        _storage = storage;
        _bucket = bucket;
        _owner = owner;
        _location = location ?? (() => null);
    }

    /// <summary>
    /// Example: owner "u1" and location "l7" give "users/u1/locations/l7"; a null or empty location
    /// gives "users/u1".
    /// </summary>
    private async Task<string> BaseAsync(CancellationToken ct)
    {
        var owner = await _owner(ct) ?? throw new InvalidOperationException("нет владельца: сеанс не вошёл");
        return _location() is { Length: > 0 } loc ? $"users/{owner}/locations/{loc}" : $"users/{owner}";
    }

    /// <summary>Товары строк чека из меню точки, каждый один раз, в порядке строк; строки без товара меню пропускаются.</summary>
    public async Task<IReadOnlyList<LabelProduct>> TicketProductsAsync(IReadOnlyList<(string ItemId, string? VariantId)> needed,
        CancellationToken ct)
    {
        var menu = CdnMenu.Parse(await _storage.DownloadTextAsync(_bucket(), await BaseAsync(ct) + "/menu.json", ct));
        var result = new List<LabelProduct>();
        // The variant id is ignored, so two lines of one item with different variants give a
        // single product.
        foreach (var (itemId, _) in needed)
        {
            // The first line of an item keeps its place; later duplicates and items missing from
            // the menu are skipped. A missing category is passed on as null.
            if (result.Any(p => p.Id == itemId) || menu.Item(itemId) is not { } item) continue;
            result.Add(LabelProduct.Of(item, menu.Categories.FirstOrDefault(c => c.Id == item.CategoryId)));
        }
        return result;
    }

    /// <summary>Файл этикеток точки; его ещё нет — пустой.</summary>
    private async Task<(string Key, JsonObject Root)> ReadAsync(CancellationToken ct)
    {
        var key = await BaseAsync(ct) + "/labels.json";
        // The listing is taken by prefix, so the key must match exactly; a longer key such as
        // "labels.json.bak" does not count as the file.
        if ((await _storage.ListAsync(_bucket(), key, ct)).All(o => o.Key != key))
            return (key, []);
        // Content that parses to something other than an object is treated as an empty file; text
        // that is not JSON makes the parse throw.
        return (key, JsonNode.Parse(await _storage.DownloadTextAsync(_bucket(), key, ct)) as JsonObject ?? []);
    }

    /// <summary>
    /// Overwrites the whole file with the UTF-8 JSON of the given root.
    /// </summary>
    private Task WriteAsync(string key, JsonObject root, CancellationToken ct) =>
        _storage.PutBytesAsync(_bucket(), key, Encoding.UTF8.GetBytes(root.ToJsonString()), ct);

    /// <summary>Шаблон и учёт напечатанного; файла ещё нет — шаблон по умолчанию, ничего не напечатано.</summary>
    public async Task<PosLabelSettingsDoc> LoadAsync(CancellationToken ct)
    {
        var (_, root) = await ReadAsync(ct);
        // A missing templates section sets the cache to null, so old templates from an earlier
        // location do not linger.
        _templatesCache = root["templates"]?.ToJsonString();
        var printed = root["printed"]?.Deserialize<Dictionary<string, Dictionary<string, double>>>(Json) ?? [];
        // Keys compare ordinally, and a missing settings section yields default settings.
        return new PosLabelSettingsDoc(
            printed.ToDictionary(x => x.Key, x => (IReadOnlyDictionary<string, double>)x.Value, StringComparer.Ordinal),
            root["settings"]?.Deserialize<PosLabelSettings>(Json) ?? new PosLabelSettings());
    }

    public async Task<PosLabelSettings> LoadSettingsAsync(CancellationToken ct) =>
        (await LoadAsync(ct)).Settings ?? new PosLabelSettings();

    /// <summary>Сохраняет шаблон и учёт напечатанного; шаблона в документе нет — остаётся сохранённый.</summary>
    public async Task SavePrintedAsync(PosLabelSettingsDoc doc, CancellationToken ct)
    {
        var (key, root) = await ReadAsync(ct);
        if (doc.Settings is { } settings)
            root["settings"] = JsonSerializer.SerializeToNode(settings, Json);
        // The tally is replaced wholesale, so the document must carry the full tally, not only new
        // entries.
        root["printed"] = JsonSerializer.SerializeToNode(doc.Printed, Json);
        await WriteAsync(key, root, ct);
    }

    /// <summary>Товары со своим сроком годности в этой точке.</summary>
    public async Task<PosShelfLifeRules> ShelfLifeAsync(CancellationToken ct) =>
        (await ReadAsync(ct)).Root["shelfLife"]?.Deserialize<List<string>>(Json) is { Count: > 0 } ids
            ? new PosShelfLifeRules(ids) : PosShelfLifeRules.Off;

    public async Task SaveShelfLifeAsync(PosShelfLifeRules rules, CancellationToken ct)
    {
        var (key, root) = await ReadAsync(ct);
        // An empty list is stored as [], which ShelfLifeAsync reads back as Off.
        root["shelfLife"] = JsonSerializer.SerializeToNode(rules.TrackedIds, Json);
        await WriteAsync(key, root, ct);
    }
}
