using System.Text.Json;

namespace Garvora.Pos.Scale;

/// <summary>Одно чтение весов через мост (<c>GET /scale/weight</c>).</summary>
public abstract record ScaleRead
{
    private ScaleRead() { }

    /// <summary>Вес на весах, граммы; Stable — весы успокоились.</summary>
    public sealed record Weight(int Grams, bool Stable) : ScaleRead;

    /// <summary>Мост ответил, но весов у него нет.</summary>
    public sealed record NoScale : ScaleRead;

    /// <summary>Мост ответил ошибкой.</summary>
    public sealed record Fault(int Status, string Body) : ScaleRead;

    /// <summary>Мост не ответил.</summary>
    public sealed record NoBridge(string Reason) : ScaleRead;

    /// <summary>Ответ моста: 200 с <c>{"grams":…,"stable":…}</c> — вес, 404 — весов нет, прочее — ошибка.</summary>
    public static ScaleRead FromHttp(int status, string? body)
    {
        if (status == 404)
            return new NoScale();
        if (status is < 200 or > 299)
            return new Fault(status, body ?? "");
        try
        {
            using var doc = JsonDocument.Parse(body ?? "");
            var root = doc.RootElement;
            var stable = root.TryGetProperty("stable", out var s) && s.ValueKind == JsonValueKind.True;
            return new Weight(root.GetProperty("grams").GetInt32(), stable);
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return new Fault(status, body ?? "");
        }
    }
}

public enum ScaleRosterState { Present, Missing, Failed }

/// <summary>Весы в списке устройств моста (<c>GET /devices</c>).</summary>
public static class ScaleRoster
{
    /// <summary>Есть ли у моста исправные весы; null — список не прочитан.</summary>
    public static ScaleRosterState? ScaleState(int status, string? body)
    {
        if (Garvora.Device.Bridge.BridgeRoster.Parse(status, body ?? "") is not Garvora.Device.Bridge.BridgeRoster.Ok ok)
            return null;
        var scale = ok.Devices.FirstOrDefault(d => d.Role == "scale");
        return scale is null ? ScaleRosterState.Missing
            : scale.Health == Garvora.Device.Bridge.BridgeDeviceHealth.Failed ? ScaleRosterState.Failed
            : ScaleRosterState.Present;
    }
}

public enum ScaleLink { Waiting, Ok, NoBridge }
