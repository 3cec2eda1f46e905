using System.Text.Json.Nodes;

namespace Garvora.Pos.Host;

public sealed partial class TakingLocationSettings
{
    /// <summary>Прайс-лист точки ({"priceList": "id"}); null — базовые цены меню или настройки не прочитаны.</summary>
    public string? PriceList(string? locationId) =>
        locationId is not null && _loaded.TryGetValue(locationId, out var o) && o["priceList"] is JsonValue v
        && v.TryGetValue(out string? id) && !string.IsNullOrWhiteSpace(id) ? id.Trim() : null;
}
