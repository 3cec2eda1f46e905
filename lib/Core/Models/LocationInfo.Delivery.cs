using System.Text.Json.Nodes;

namespace Garvora.Core.Models;

public sealed partial record LocationInfo
{
    /// <summary>Доставка точки (объект "delivery" в locations.json); null — не настроена.</summary>
    public LocationDeliveryConfig? DeliveryConfig { get; init; }
}

/// <summary>Настройки доставки точки.</summary>
public sealed record LocationDeliveryConfig(DeliverySettings? Delivery)
{
    /// <summary>
    /// Читает {"enabled", "lat", "lon", "minOrder", "freeFrom", "zones": [{"name", "radiusKm", "fee", "etaMinutes",
    /// "minOrder", "freeFrom"}]}; null — объекта нет.
    /// </summary>
    public static LocationDeliveryConfig? Parse(JsonNode? node) => node is not JsonObject o ? null : new(new DeliverySettings
    {
        Enabled = (bool?)o["enabled"] ?? false,
        Lat = (double?)o["lat"],
        Lon = (double?)o["lon"],
        MinOrder = (double?)o["minOrder"],
        FreeFrom = (double?)o["freeFrom"],
        Zones = (o["zones"] as JsonArray ?? []).OfType<JsonObject>().Select(z => new DeliveryZone(
            (string?)z["name"] ?? "", (double?)z["radiusKm"] ?? 0, (double?)z["fee"] ?? 0, (int?)z["etaMinutes"],
            (double?)z["minOrder"], (double?)z["freeFrom"])).OrderBy(z => z.RadiusKm).ToList(),
    });
}

/// <summary>Доставка точки: включена ли, откуда везут (координаты точки), зоны по расстоянию, минимальный заказ и
/// порог бесплатной доставки (у зоны свои, если заданы).</summary>
public sealed record DeliverySettings
{
    public bool Enabled { get; init; }
    public double? Lat { get; init; }
    public double? Lon { get; init; }
    public double? MinOrder { get; init; }
    public double? FreeFrom { get; init; }
    /// <summary>Зоны от ближней к дальней.</summary>
    public IReadOnlyList<DeliveryZone> Zones { get; init; } = [];
}

/// <summary>Зона доставки: до <see cref="RadiusKm"/> км от точки, цена и время в пути.</summary>
public sealed record DeliveryZone(string Name, double RadiusKm, double Fee, int? EtaMinutes, double? MinOrder, double? FreeFrom);
