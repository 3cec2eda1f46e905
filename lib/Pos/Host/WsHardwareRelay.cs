using System.Text.Json.Nodes;

namespace Garvora.Pos.Host;

/// <summary>
/// Сообщения об оборудовании кассы в живую ленту облака (кадр {"type": "hardware", "event", "locationId", ...}):
/// другие устройства точки узнают, что сделала ККТ. Лента недоступна — сообщение теряется, продажа идёт дальше.
/// </summary>
public sealed class WsHardwareRelay(Func<string, CancellationToken, Task> send)
{
    public async Task AnnounceAsync(string @event, string? locationId, JsonObject data, CancellationToken ct)
    {
        data["type"] = "hardware";
        data["event"] = @event;
        data["locationId"] = locationId;
        try
        {
            await send(data.ToJsonString(), ct);
        }
        catch (Exception e) when (e is InvalidOperationException or System.Net.WebSockets.WebSocketException or IOException)
        {
        }
    }
}
