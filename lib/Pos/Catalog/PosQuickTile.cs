using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Core.Orders;
using Garvora.Orders.Hall;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Catalog;

/// <summary>
/// Плитка быстрого меню (блок "quickTiles" файла точки): товар с заранее выбранными вариантами, добавками,
/// модификаторами (и выбором комбо) и количеством. Вкладка быстрого меню ставит её строкой "qt:id".
/// </summary>
public sealed record PosQuickTile
{
    /// <summary>Id плитки в блоке (ключ).</summary>
    public string Id { get; init; } = "";
    public string ItemId { get; init; } = "";
    /// <summary>Категория товара, когда плитку сохранили; null — не известна.</summary>
    public string? CategoryId { get; init; }
    /// <summary>Своя подпись; "" — по товару и выбранным вариантам.</summary>
    public string Label { get; init; } = "";
    /// <summary>Подпись по языкам (язык → текст).</summary>
    public IReadOnlyDictionary<string, string> Labels { get; init; } = new Dictionary<string, string>();
    /// <summary>Сколько штук кладёт одно нажатие (1..99).</summary>
    public int Quantity { get; init; } = 1;
    /// <summary>Группа вариантов → вариант.</summary>
    public IReadOnlyDictionary<string, string> Variants { get; init; } = new Dictionary<string, string>();
    public IReadOnlyList<string> Addons { get; init; } = [];
    /// <summary>Группа модификаторов → опции.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Modifiers { get; init; } = new Dictionary<string, IReadOnlyList<string>>();
    /// <summary>Выбор по слотам комбо; пусто — не комбо или выбирается при нажатии.</summary>
    public IReadOnlyList<OrderComboSelection> Combo { get; init; } = [];
    /// <summary>Выбранное одной строкой ("L, сироп"); "" — ничего не выбрано.</summary>
    public string Summary { get; init; } = "";
    public DateTimeOffset? SavedAt { get; init; }

    /// <summary>Плитка выбирает что-то сама (вариант, добавку, модификатор, комбо).</summary>
    public bool HasChoices => Variants.Count > 0 || Addons.Count > 0 || Modifiers.Any(m => m.Value.Count > 0) || Combo.Count > 0;
}

/// <summary>Правила плиток быстрого меню: ссылка на плитку во вкладке, подпись, надбавка к цене, чтение и запись блока.</summary>
public static class PosQuickTiles
{
    /// <summary>Строка вкладки, которая ставит плитку: "qt:" и id плитки.</summary>
    public const string RowPrefix = "qt:";

    /// <summary>Сколько плиток держит точка (места в редакторе быстрого меню).</summary>
    public const int Size = 24;

    /// <summary>Id плитки строки вкладки; null — строка ставит обычный товар.</summary>
    public static string? IdOf(string? row) =>
        row is not null && row.StartsWith(RowPrefix, StringComparison.Ordinal) && row.Length > RowPrefix.Length ? row[RowPrefix.Length..] : null;

    /// <summary>Строка вкладки для плитки <paramref name="id"/>.</summary>
    public static string RowOf(string id) => RowPrefix + id;

    /// <summary>Количество плитки в её границах: 1..99.</summary>
    public static int ClampQty(double qty) => (int)Math.Clamp(Math.Round(qty, MidpointRounding.AwayFromZero), 1, 99);

    /// <summary>Подпись пустого места редактора: его номер с единицы ("3").</summary>
    public static string NumberLabel(int index) => (index + 1).ToString(CultureInfo.CurrentCulture);

    /// <summary>
    /// Заголовок плитки: своя подпись; без неё — имя товара (или имя из меню по id) и через «·» имена выбранных
    /// вариантов из <paramref name="names"/>. Неизвестные id вариантов пропускаются.
    /// </summary>
    public static string Title(PosQuickTile tile, string itemName, IReadOnlyDictionary<string, string> names)
    {
        if (!string.IsNullOrWhiteSpace(tile.Label)) return tile.Label.Trim();
        var name = itemName.Length > 0 ? itemName : names.GetValueOrDefault(tile.ItemId) ?? "";
        var variants = tile.Variants.Values.Select(v => names.GetValueOrDefault(v)).OfType<string>().ToList();
        return variants.Count == 0 || name.Length == 0 ? name : name + " · " + string.Join(", ", variants);
    }

    /// <summary>
    /// Надбавка выбранного плиткой к цене товара за штуку (варианты, добавки, модификаторы с их бесплатными) и
    /// остаётся ли выбор при нажатии: группа вариантов без варианта или модификаторы ниже минимума группы.
    /// </summary>
    public static (double Extras, bool HasChoice) Extras(CdnMenuItem item, PosQuickTile tile)
    {
        double extras = 0;
        var choice = false;
        foreach (var g in item.VariantGroups.Where(g => g.Variants.Count > 0))
        {
            if (tile.Variants.GetValueOrDefault(g.Id) is { } v && g.Variants.FirstOrDefault(o => o.Id == v) is { } opt)
                extras += opt.Price;
            else choice = true;
        }
        extras += item.Addons.Where(a => tile.Addons.Contains(a.Id)).Sum(a => a.Price);
        extras += ModifierGroups.Price(item.Modifiers, tile.Modifiers, new Dictionary<string, string>());
        choice |= ModifierGroups.Validate(item.Modifiers, tile.Modifiers, new Dictionary<string, string>()).Count > 0;
        return (extras, choice);
    }

    /// <summary>Плитки из блока "quickTiles" файла точки (id → плитка) в порядке файла; без блока — пусто.</summary>
    public static IReadOnlyDictionary<string, PosQuickTile> Read(JsonNode? node)
    {
        var tiles = new Dictionary<string, PosQuickTile>(StringComparer.Ordinal);
        if (node is not JsonObject o) return tiles;
        foreach (var (id, n) in o)
        {
            if (n is not JsonObject t || Str(t["itemId"]) is not { Length: > 0 } item) continue;
            tiles[id] = new PosQuickTile
            {
                Id = id,
                ItemId = item,
                CategoryId = Str(t["categoryId"]),
                Label = Str(t["label"]) ?? "",
                Labels = Map(t["labels"]),
                Quantity = t["qty"] is JsonValue q && q.TryGetValue(out double d) ? ClampQty(d) : 1,
                Variants = Map(t["variants"]),
                Addons = List(t["addons"]),
                Modifiers = t["modifiers"] is JsonObject m
                    ? m.ToDictionary(x => x.Key, x => List(x.Value))
                    : new Dictionary<string, IReadOnlyList<string>>(),
                Combo = (t["combo"] as JsonArray ?? []).OfType<JsonObject>()
                    .Select(c => new OrderComboSelection(Str(c["slot"]) ?? "", Str(c["itemId"]) ?? "", Str(c["name"]) ?? "",
                        c["delta"] is JsonValue dv && dv.TryGetValue(out double delta) ? delta : 0))
                    .ToList(),
                Summary = Str(t["summary"]) ?? "",
                SavedAt = Str(t["savedAt"]) is { } at && DateTimeOffset.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.None, out var when) ? when : null,
            };
        }
        return tiles;
    }

    /// <summary>Блок "quickTiles" для файла точки.</summary>
    public static JsonObject Write(IReadOnlyDictionary<string, PosQuickTile> tiles)
    {
        var o = new JsonObject();
        foreach (var (id, t) in tiles)
        {
            var n = new JsonObject { ["itemId"] = t.ItemId, ["qty"] = t.Quantity };
            if (t.CategoryId is not null) n["categoryId"] = t.CategoryId;
            if (t.Label.Length > 0) n["label"] = t.Label;
            if (t.Labels.Count > 0) n["labels"] = new JsonObject(t.Labels.Select(x => KeyValuePair.Create(x.Key, (JsonNode?)x.Value)));
            if (t.Variants.Count > 0) n["variants"] = new JsonObject(t.Variants.Select(x => KeyValuePair.Create(x.Key, (JsonNode?)x.Value)));
            if (t.Addons.Count > 0) n["addons"] = Array(t.Addons);
            if (t.Modifiers.Count > 0) n["modifiers"] = new JsonObject(t.Modifiers.Select(x => KeyValuePair.Create(x.Key, (JsonNode?)Array(x.Value))));
            if (t.Combo.Count > 0)
                n["combo"] = new JsonArray(t.Combo.Select(c => (JsonNode)new JsonObject
                    { ["slot"] = c.Slot, ["itemId"] = c.ItemId, ["name"] = c.Name, ["delta"] = c.Delta }).ToArray());
            if (t.Summary.Length > 0) n["summary"] = t.Summary;
            if (t.SavedAt is { } at) n["savedAt"] = at.ToString("O", CultureInfo.InvariantCulture);
            o[id] = n;
        }
        return o;
    }

    /// <summary>Вкладки быстрого меню из блока "quickMenu" (массив вкладок, вкладка — массив строк).</summary>
    public static IReadOnlyList<IReadOnlyList<string>> ReadTabs(JsonNode? node) =>
        node is JsonArray a ? a.Select(List).ToList() : [];

    /// <summary>Блок "quickMenu" для файла точки.</summary>
    public static JsonArray WriteTabs(IReadOnlyList<IReadOnlyList<string>> tabs) =>
        new(tabs.Select(t => (JsonNode)Array(t)).ToArray());

    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    private static IReadOnlyList<string> List(JsonNode? n) =>
        n is JsonArray a ? a.Select(Str).OfType<string>().ToList() : [];

    private static IReadOnlyDictionary<string, string> Map(JsonNode? n) =>
        n is JsonObject o
            ? o.Select(x => (x.Key, Value: Str(x.Value))).Where(x => x.Value is not null).ToDictionary(x => x.Key, x => x.Value!)
            : new Dictionary<string, string>();

    private static JsonArray Array(IEnumerable<string> ids) => new(ids.Select(i => (JsonNode)i).ToArray());
}
