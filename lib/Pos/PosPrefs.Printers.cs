/*
 * Keeps printer settings per location under "printers" → locationId → name in the shared prefs
 * root. Reads deep-clone one entry under _gate, so callers never hold live nodes. Writes clone the
 * whole "printers" object under the lock, change one entry, and hand it to Write as a replacement.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Orders.Bill;

namespace Garvora.Pos;

/// <summary>Настройки кассы: принтеры по точкам (чековый принтер этой кассы, группы принтеров точки).</summary>
public sealed partial class PosPrefs
{
    /// <summary>
    /// Web defaults: camelCase names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions PrinterJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A missing entry, or one that deserializes to null, yields a default preference.
    /// </summary>
    public DevicePrinterPref DevicePrinter(string locationId) =>
        PrinterNode(locationId, "device") is { } node ? node.Deserialize<DevicePrinterPref>(PrinterJson) ?? new() : new();

    public void SetDevicePrinter(string locationId, DevicePrinterPref pref) =>
        SetPrinterNode(locationId, "device", JsonSerializer.SerializeToNode(pref, PrinterJson));

    public IReadOnlyList<PrinterGroup> PrinterGroupsOf(string locationId) =>
        PrinterNode(locationId, "groups")?.Deserialize<List<PrinterGroup>>(PrinterJson) ?? [];

    /// <summary>Запомненная сеть и пароль листка Wi‑Fi точки; null — не запомнены.</summary>
    public (string Ssid, string Password)? WifiSlip(string locationId) =>
        PrinterNode(locationId, "wifi") is JsonObject w && (string?)w["ssid"] is { } ssid ? (ssid, (string?)w["password"] ?? "") : null;

    /// <summary>Запомнить сеть листка Wi‑Fi; null — забыть.</summary>
    public void SetWifiSlip(string locationId, string? ssid, string password) =>
        SetPrinterNode(locationId, "wifi", ssid is null ? null : new JsonObject { ["ssid"] = ssid, ["password"] = password });

    private JsonNode? PrinterNode(string locationId, string name)
    {
        lock (_gate)
            return (Root["printers"] as JsonObject)?[locationId]?[name]?.DeepClone();
    }

    private void SetPrinterNode(string locationId, string name, JsonNode? value)
    {
        JsonObject all;
        lock (_gate)
        {
            all = Root["printers"]?.DeepClone() as JsonObject ?? new JsonObject();
            // Creates the location's object on first write.
            var here = all[locationId] as JsonObject ?? (JsonObject)(all[locationId] = new JsonObject());
            // A null value stores JSON null; PrinterNode then returns null, so the entry reads as
            // absent.
            here[name] = value;
        }
        Write(false, "printers", all);
    }
}
