using System.Text.Json;

namespace Garvora.Device.Bridge;

public enum BridgeDeviceHealth { Ok, Degraded, Failed, Unknown }

/// <summary>Устройство моста из <c>GET /devices</c>: роль (fiscal, terminal, printer, scale, drawer…),
/// имя, состояние и сообщение устройства.</summary>
public sealed record BridgeRosterDevice(string Id, string Role, string Name, BridgeDeviceHealth Health, string? Message);

/// <summary>Список устройств моста: получен или недоступен (с причиной).</summary>
public abstract record BridgeRoster
{
    private BridgeRoster() { }

    public sealed record Ok(IReadOnlyList<BridgeRosterDevice> Devices) : BridgeRoster;

    public sealed record Unavailable(string Reason) : BridgeRoster;

    /// <summary>Разбор ответа <c>GET /devices</c>: <c>{"devices":[{id, role, name, health, message}]}</c>.
    /// Не 2xx или нечитаемое тело — <see cref="Unavailable"/>.</summary>
    public static BridgeRoster Parse(int status, string body)
    {
        if (status is < 200 or > 299)
            return new Unavailable("http " + status);
        try
        {
            using var doc = JsonDocument.Parse(body);
            var list = new List<BridgeRosterDevice>();
            foreach (var d in doc.RootElement.GetProperty("devices").EnumerateArray())
            {
                string? S(string name) => d.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                var health = S("health") switch
                {
                    "ok" => BridgeDeviceHealth.Ok,
                    "degraded" => BridgeDeviceHealth.Degraded,
                    "failed" => BridgeDeviceHealth.Failed,
                    _ => BridgeDeviceHealth.Unknown,
                };
                list.Add(new BridgeRosterDevice(S("id") ?? "", S("role") ?? "", S("name") ?? S("id") ?? "", health, S("message")));
            }
            return new Ok(list);
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return new Unavailable("bad reply");
        }
    }
}
