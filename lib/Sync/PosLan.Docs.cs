using System.Text.Json.Nodes;

namespace Garvora.Sync;

public sealed partial class PosLan
{
    private volatile string? _lastAggregate;

    /// <summary>
    /// Файл заказа без облака: из последней ленты заказов, что касса получила (своей или соседской), а нет его там —
    /// из ленты соседей. Папка — папка точки в бакете заказов (orders/{точка}). Не нашёлся — null.
    /// </summary>
    public async Task<string?> ReadOrderDocAsync(string folder, string orderId, CancellationToken ct)
    {
        if (Find(_lastAggregate, orderId) is { } doc) return doc;
        var loc = folder.TrimEnd('/').Split('/')[^1];
        return Runtime is { } node && await node.AskPeersAsync(loc, ct) is { } got ? Find(got.Text, orderId) : null;
    }

    private static string? Find(string? aggregate, string orderId)
    {
        if (aggregate is null) return null;
        try
        {
            return (JsonNode.Parse(aggregate)?["orders"] as JsonArray ?? []).OfType<JsonObject>()
                .FirstOrDefault(o => (string?)o["orderId"] == orderId)?.ToJsonString();
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Лента от соседа обновляется: пока касса работает по ленте соседа, она спрашивает соседей заново; своя лента
    /// из облака (или сети касс нет) — ничего не делает.
    /// </summary>
    public async Task RefreshOverlayAsync()
    {
        if (Source.Value is null || Runtime is not { } node || _location is not { } loc) return;
        try
        {
            if (await node.AskPeersAsync(loc, CancellationToken.None) is { } got)
            {
                Source.Value = got.Source;
                _lastAggregate = got.Text;
            }
        }
        catch (Exception e) when (e is IOException or System.Net.Sockets.SocketException)
        {
            _log.Warn("lan", "лента соседа не обновилась", e);
        }
    }
}
