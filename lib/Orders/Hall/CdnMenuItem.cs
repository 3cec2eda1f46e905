using System.Text.Json.Nodes;

namespace Garvora.Orders.Hall;

/// <summary>
/// Товар меню. Цена варианта, добавки и модификатора — надбавка к <see cref="Price"/>:
/// база 10 + вариант 2 + добавка 1.5 = 13.5 за единицу.
/// </summary>
public sealed partial record CdnMenuItem
{
    public string Id { get; init; } = "";
    public string CategoryId { get; init; } = "";
    public string Name { get; init; } = "";
    public string? Description { get; init; }
    public double Price { get; init; }
    /// <summary>Ставка НДС, в процентах.</summary>
    public double? Vat { get; init; }
    public string? Barcode { get; init; }
    /// <summary>Короткий код товара для набора на кассе.</summary>
    public string? PosCode { get; init; }
    public bool HasImage { get; init; }
    /// <summary>Продаётся на вес; цена — за <see cref="Unit"/>.</summary>
    public bool? SoldByWeight { get; init; }
    public string? Unit { get; init; }
    /// <summary>Вид позиции: "service" — услуга (её выполняет исполнитель), иначе товар; null — товар.</summary>
    public string? ItemType { get; init; }
    /// <summary>Товар в стоп-листе точки.</summary>
    public bool Stoplist { get; init; }
    /// <summary>В каких периодах меню продаётся (id периодов); пусто — во всех.</summary>
    public IReadOnlyList<string> Periods { get; init; } = [];
    /// <summary>Не продаётся в текущем периоде меню (ставится при чтении меню, не из файла).</summary>
    public bool OffPeriod { get; init; }
    public IReadOnlyList<CdnVariantGroup> VariantGroups { get; init; } = [];
    public IReadOnlyList<CdnAddon> Addons { get; init; } = [];
    public IReadOnlyList<CdnModifierGroup> Modifiers { get; init; } = [];
    public IReadOnlyList<string> Allergens { get; init; } = [];
    /// <summary>Характеристики для карточки блюда (вес, объём…).</summary>
    public IReadOnlyList<CdnItemSpec> Specs { get; init; } = [];
    /// <summary>Что входит в набор (для карточки блюда).</summary>
    public IReadOnlyList<CdnComboInclude> ComboIncludes { get; init; } = [];
    /// <summary>Слоты комбо: товар — комбо, если они есть.</summary>
    public IReadOnlyList<CdnComboSlot> ComboSlots { get; init; } = [];
    public double? Calories { get; init; }
    public double? Proteins { get; init; }
    public double? Fats { get; init; }
    public double? Carbs { get; init; }
    /// <summary>Время приготовления, в минутах.</summary>
    public int? CookingTime { get; init; }
    /// <summary>С какого возраста продаётся (алкоголь, табак); null — без ограничения.</summary>
    public int? MinAge { get; init; }
    /// <summary>Учёт серийного номера или IMEI при продаже; null — без номера.</summary>
    public CdnSerialTracking? Serial { get; init; }

    internal static CdnMenuItem From(JsonObject o, IReadOnlyDictionary<string, CdnModifierGroup> groups)
    {
        double? Opt(string key) => o[key] is null ? null : CdnMenu.Num(o, key);
        return new CdnMenuItem
        {
            Id = CdnMenu.Str(o, "id") ?? "",
            CategoryId = CdnMenu.Str(o, "categoryId") ?? "",
            Name = CdnMenu.Str(o, "name") ?? "",
            Description = CdnMenu.Str(o, "description"),
            Price = CdnMenu.Num(o, "price"),
            Vat = Opt("vat"),
            Barcode = CdnMenu.Str(o, "barcode"),
            PosCode = CdnMenu.Str(o, "posCode"),
            HasImage = CdnMenu.Flag(o, "hasImage"),
            SoldByWeight = o["byWeight"] is null ? null : CdnMenu.Flag(o, "byWeight"),
            Unit = CdnMenu.Str(o, "unit"),
            ItemType = CdnMenu.Str(o, "itemType"),
            Stoplist = CdnMenu.Flag(o, "stoplist"),
            VariantGroups = (o["variantGroups"]?.AsArray() ?? [])
                .OfType<JsonObject>()
                .Select(g => new CdnVariantGroup
                {
                    Id = CdnMenu.Str(g, "id") ?? "",
                    Name = CdnMenu.Str(g, "name") ?? "",
                    Variants = (g["variants"]?.AsArray() ?? []).OfType<JsonObject>().Select(CdnOption.From).ToList(),
                })
                .ToList(),
            Addons = (o["addons"]?.AsArray() ?? []).OfType<JsonObject>().Select(x => new CdnAddon
            {
                Id = CdnMenu.Str(x, "id") ?? "",
                Name = CdnMenu.Str(x, "name") ?? "",
                Price = CdnMenu.Num(x, "price"),
                StoppedUntil = CdnMenu.Flag(x, "stopped") ? DateTimeOffset.MaxValue : CdnMenu.Time(x, "stoppedUntil"),
            }).ToList(),
            // Группа модификаторов, которой нет среди групп меню, пропускается.
            Modifiers = (o["modifierGroups"]?.AsArray() ?? [])
                .Select(n => n?.GetValue<string>())
                .Where(id => id is not null && groups.ContainsKey(id))
                .Select(id => groups[id!])
                .ToList(),
            Specs = (o["specs"]?.AsArray() ?? []).OfType<JsonObject>()
                .Select(x => new CdnItemSpec(CdnMenu.Str(x, "name") ?? "", CdnMenu.Str(x, "value") ?? "", CdnMenu.Str(x, "unit")))
                .ToList(),
            ComboIncludes = (o["includes"]?.AsArray() ?? []).OfType<JsonObject>()
                .Select(x => new CdnComboInclude(CdnMenu.Str(x, "name") ?? "", x["quantity"] is null ? 1 : CdnMenu.Num(x, "quantity")))
                .ToList(),
            ComboSlots = (o["comboSlots"]?.AsArray() ?? []).OfType<JsonObject>()
                .Select(x => new CdnComboSlot
                {
                    Id = CdnMenu.Str(x, "id") ?? "",
                    Name = CdnMenu.Str(x, "name"),
                    Required = x["required"] is null || CdnMenu.Flag(x, "required"),
                    Choices = (x["choices"]?.AsArray() ?? []).OfType<JsonObject>()
                        .Select(c => new CdnComboChoice(CdnMenu.Str(c, "itemId") ?? "", CdnMenu.Num(c, "delta")))
                        .ToList(),
                })
                .ToList(),
            Allergens = (o["allergens"]?.AsArray() ?? []).Select(n => n?.GetValue<string>() ?? "").Where(s => s.Length > 0).ToList(),
            Calories = Opt("calories"),
            Proteins = Opt("proteins"),
            Fats = Opt("fats"),
            Carbs = Opt("carbs"),
            CookingTime = o["cookingTime"] is null ? null : (int)CdnMenu.Num(o, "cookingTime"),
            MinAge = o["minAge"] is null ? null : (int)CdnMenu.Num(o, "minAge"),
            LabelDimensions = o["labelDimensions"] is JsonObject ld
                ? new LabelDimensions(CdnMenu.Num(ld, "widthMm"), CdnMenu.Num(ld, "heightMm"))
                : null,
            Serial = o["serial"] is JsonObject sn
                ? new CdnSerialTracking(CdnMenu.Str(sn, "kind") ?? "serial", CdnMenu.Flag(sn, "required"),
                    sn["warrantyMonths"] is null ? null : (int)CdnMenu.Num(sn, "warrantyMonths"))
                : null,
            Periods = (o["periods"]?.AsArray() ?? []).Select(n => (string?)n ?? "").Where(s => s.Length > 0).ToList(),
        };
    }
}

/// <summary>Характеристика блюда: название, значение, единица.</summary>
/// <summary>Учёт номера товара: "serial" (серийный номер) или "imei"; обязателен ли; гарантия в месяцах.</summary>
public sealed record CdnSerialTracking(string Kind, bool Required, int? WarrantyMonths)
{
    public bool Imei => Kind == "imei";
}

public sealed record CdnItemSpec(string Name, string Value, string? Unit);

/// <summary>Что входит в набор и сколько.</summary>
public sealed record CdnComboInclude(string Name, double Quantity);

/// <summary>Слот комбо: что из него можно выбрать (с надбавкой к цене комбо) и обязателен ли он.</summary>
public sealed record CdnComboSlot
{
    public string Id { get; init; } = "";
    public string? Name { get; init; }
    public bool Required { get; init; } = true;
    public List<CdnComboChoice>? Choices { get; init; }
}

/// <summary>Пункт слота комбо и его надбавка (может быть отрицательной).</summary>
public sealed record CdnComboChoice(string ItemId, double Delta);

/// <summary>Группа вариантов товара: из неё выбирают ровно один.</summary>
public sealed record CdnVariantGroup
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public IReadOnlyList<CdnOption> Variants { get; init; } = [];
}

/// <summary>Вариант или добавка товара с надбавкой к цене.</summary>
public record CdnOption
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public double Price { get; init; }
    /// <summary>Остановлен до этого времени; null — не остановлен. <see cref="DateTimeOffset.MaxValue"/> — до отмены.</summary>
    public DateTimeOffset? StoppedUntil { get; init; }

    internal static CdnOption From(JsonObject o) => new()
    {
        Id = CdnMenu.Str(o, "id") ?? "",
        Name = CdnMenu.Str(o, "name") ?? "",
        Price = CdnMenu.Num(o, "price"),
        StoppedUntil = CdnMenu.Flag(o, "stopped") ? DateTimeOffset.MaxValue : CdnMenu.Time(o, "stoppedUntil"),
    };
}

/// <summary>Добавка: отдельная опция товара, которую отмечают или нет.</summary>
public sealed record CdnAddon : CdnOption;
