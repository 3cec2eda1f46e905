using Garvora.Core.Money;
using System.Globalization;
using System.Text.Json.Nodes;

namespace Garvora.Orders.Taking;

/// <summary>
/// Строка чека. <see cref="ItemPrice"/> — цена единицы со всеми выбранными опциями (или ручная цена
/// <see cref="PriceOverride"/>); <see cref="GrossTotal"/> — единица × количество; <see cref="LineTotal"/> —
/// то же после скидки строки <see cref="LineDiscount"/>.
/// </summary>
public sealed partial record TicketLine
{
    public string LineId { get; init; } = "";
    public string ItemId { get; init; } = "";
    /// <summary>Название для чека: товар и выбранные варианты.</summary>
    public string Name { get; init; } = "";
    /// <summary>Штуки, а для весового товара — вес в единицах товара.</summary>
    public double Quantity { get; init; }
    public double ItemPrice { get; init; }
    /// <summary>Ручная цена единицы; null — цена меню.</summary>
    public double? PriceOverride { get; init; }
    public bool SoldByWeight { get; init; }
    /// <summary>Id выбранного варианта (первой группы вариантов или SKU).</summary>
    public string? VariantId { get; init; }
    /// <summary>Выбранный вариант по id группы вариантов.</summary>
    public IReadOnlyDictionary<string, string> Variants { get; init; } = new Dictionary<string, string>();
    public IReadOnlyList<string> Addons { get; init; } = [];
    /// <summary>Выбранные опции по id группы модификаторов.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Modifiers { get; init; } = new Dictionary<string, IReadOnlyList<string>>();
    /// <summary>Приставка по ключу (группа:опция).</summary>
    public IReadOnlyDictionary<string, string> Prefixes { get; init; } = new Dictionary<string, string>();
    /// <summary>Названия выбранных добавок и модификаторов, как их печатают под строкой.</summary>
    public IReadOnlyList<string> OptionNames { get; init; } = [];
    public string? Note { get; init; }
    /// <summary>Гость стола; null или 0 — общее.</summary>
    public int? GuestNo { get; init; }
    /// <summary>Курс подачи; null — первый.</summary>
    public int? Course { get; init; }
    /// <summary>Курс придержан: кухня не готовит строку, пока его не подадут.</summary>
    public bool Held { get; init; }
    /// <summary>Строка-спутник другой строки (комбо, обязательная добавка): сама не правится.</summary>
    public bool IsCompanion { get; init; }
    /// <summary>Скидка строки: {"type": "pct"|"amount"|"compItem"|…, "value", "reason", …}; null — без скидки.</summary>
    public JsonObject? LineDiscount { get; init; }
    /// <summary>Состояние строки на кухне ("new", "cooking", "ready", "served", "cancelled", "rejected"); null — не отправлена.</summary>
    public string? WorkflowStatus { get; init; }
    /// <summary>Кухня уже взяла строку в работу: её нельзя менять без отмены.</summary>
    public bool KitchenLocked { get; init; }
    /// <summary>Товар с обязательной маркировкой.</summary>
    public bool IsMarked { get; init; }
    public string? SerialNumber { get; init; }
    /// <summary>Выбор слотов, если строка — комбо.</summary>
    public IReadOnlyList<Garvora.Pos.Taking.OrderComboSelection> ComboSelections { get; init; } = [];

    public double GrossTotal => Round(ItemPrice * Quantity);

    public double LineTotal => Math.Max(0, Round(GrossTotal - DiscountOf(LineDiscount, GrossTotal)));

    /// <summary>Опции строки одной строкой, через запятую; пустая строка — опций нет.</summary>
    public string OptionsText() => string.Join(", ", OptionNames);

    /// <summary>Сумма скидки строки от её суммы: процент, сумма или всё (угощение, питание персонала).</summary>
    public static double DiscountOf(JsonObject? discount, double gross)
    {
        if (discount is null) return 0;
        var type = discount["type"] is JsonValue t && t.TryGetValue<string>(out var s) ? s : "pct";
        var value = discount["value"] is JsonValue v && v.TryGetValue<double>(out var d) ? d : 0;
        return type switch
        {
            "amount" => Math.Clamp(value, 0, gross),
            "pct" => MoneyMath.Percent(gross, value),
            _ => gross,
        };
    }

    internal static double Round(double amount) => MoneyMath.Round(amount);

    public override string ToString() =>
        Quantity.ToString(CultureInfo.InvariantCulture) + " × " + Name;
}
