using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Orders.Hall;

namespace Garvora.Pos.Service.LabelPrint;

/// <summary>Шаблон этикетки, сохранённый для точки под именем (в файле этикеток точки, раздел templates).</summary>
public sealed record LabelDesignTemplate(string Id, string Name, double WidthMm, double HeightMm, string? CategoryId);

public sealed partial class PosLabelStore
{
    private string? _templatesCache;

    /// <summary>Шаблоны точки (как их прочитал последний LoadAsync или записал SaveTemplateAsync): общие и шаблоны категорий меню.</summary>
    public IReadOnlyList<LabelDesignTemplate> Templates(IReadOnlyList<CdnCategory> categories)
    {
        var all = _templatesCache is null ? [] : JsonSerializer.Deserialize<List<LabelDesignTemplate>>(_templatesCache, Json) ?? [];
        var ids = categories.Select(c => c.Id).ToHashSet(StringComparer.Ordinal);
        return all.Where(t => t.CategoryId is null || ids.Contains(t.CategoryId)).ToList();
    }

    /// <summary>Сохраняет шаблон (тот же id — заменяет) и перечитывает список.</summary>
    public async Task SaveTemplateAsync(LabelDesignTemplate template, CancellationToken ct)
    {
        var (key, root) = await ReadAsync(ct);
        var list = root["templates"]?.Deserialize<List<LabelDesignTemplate>>(Json) ?? [];
        list.RemoveAll(t => t.Id == template.Id);
        list.Add(template);
        root["templates"] = JsonSerializer.SerializeToNode(list, Json);
        await WriteAsync(key, root, ct);
        _templatesCache = root["templates"]!.ToJsonString();
    }

    /// <summary>Свой размер этикетки товара в каталоге (menu.json точки: labelDimensions товара).</summary>
    public Task SaveCatalogProductAsync(string itemId, LabelDimensions dims, CancellationToken ct) =>
        ChangeMenuItemAsync(itemId, item => item["labelDimensions"] = new JsonObject { ["widthMm"] = dims.WidthMm, ["heightMm"] = dims.HeightMm }, ct);

    /// <summary>Снимает свой размер этикетки товара (этикетка — по шаблону точки).</summary>
    public Task RemoveProductDimensionsAsync(string itemId, CancellationToken ct) =>
        ChangeMenuItemAsync(itemId, item => item.Remove("labelDimensions"), ct);

    private async Task ChangeMenuItemAsync(string itemId, Action<JsonObject> change, CancellationToken ct)
    {
        var key = await BaseAsync(ct) + "/menu.json";
        var menu = JsonNode.Parse(await _storage.DownloadTextAsync(_bucket(), key, ct)) as JsonObject
                   ?? throw new InvalidDataException("menu.json: не объект");
        var item = (menu["items"] as JsonArray ?? []).OfType<JsonObject>().FirstOrDefault(i => (string?)i["id"] == itemId)
                   ?? throw new KeyNotFoundException(itemId);
        change(item);
        await _storage.PutBytesAsync(_bucket(), key, Encoding.UTF8.GetBytes(menu.ToJsonString()), ct);
    }
}

/// <summary>
/// Что студия этикетки товара берёт у окна: товары точки, к которым подходит дизайн, связанные товары, шаблоны точки
/// и их сохранение.
/// </summary>
public sealed class LabelDesignDeps(Func<IReadOnlyList<LabelProduct>> members, Func<IReadOnlyList<string>> related)
{
    public Func<IReadOnlyList<LabelProduct>> Members { get; } = members;
    public Func<IReadOnlyList<string>> Related { get; } = related;
    public Func<IReadOnlyList<LabelDesignTemplate>> Templates { get; init; } = () => [];
    public Func<LabelDesignTemplate, Task> SaveTemplate { get; init; } = _ => Task.CompletedTask;
}
