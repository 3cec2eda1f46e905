using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.OrderKitchen;

/// <summary>
/// Кухонные экраны бренда из kds-settings.json: какие точки работают с экраном кухни. «Срочно» и прочие
/// команды кухни имеют смысл только там, где экран подключён.
/// Файл: <c>{ "screens": [ { "id": "…", "locationId": "…", "enabled": true } ] }</c>.
/// </summary>
public sealed record PosKitchenSetup(IReadOnlySet<string> Locations)
{
    public static readonly PosKitchenSetup None = new(new HashSet<string>(StringComparer.Ordinal));

    /// <summary>У точки есть включённый кухонный экран.</summary>
    public bool Connected(string? locationId) => locationId is not null && Locations.Contains(locationId);

    /// <summary>Настройки экранов; пустой или битый файл — экранов нет.</summary>
    public static PosKitchenSetup Parse(string? json)
    {
        JsonNode? root;
        try { root = string.IsNullOrWhiteSpace(json) ? null : JsonNode.Parse(json); }
        catch (JsonException) { return None; }
        if (root?["screens"] is not JsonArray screens) return None;
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var s in screens.OfType<JsonObject>())
        {
            var on = s["enabled"] is not JsonValue v || !v.TryGetValue<bool>(out var b) || b;
            if (on && s["locationId"] is JsonValue l && l.TryGetValue<string>(out var loc) && loc.Length > 0) set.Add(loc);
        }
        return set.Count == 0 ? None : new PosKitchenSetup(set);
    }
}
