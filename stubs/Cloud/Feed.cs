// Stand-in for the Garvora cloud's live feed over WebSocket: a signed-in client's text frames go to every other
// client, and each storage write is announced to all of them.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;

namespace Garvora.CloudStub;

internal sealed class Feed
{
    private readonly ConcurrentDictionary<WebSocket, SemaphoreSlim> _clients = new();

    public void Map(WebApplication app, Accounts accounts)
    {
        app.Map("/ws", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            if (accounts.Check(ctx.Request) is null) { ctx.Response.StatusCode = 401; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            _clients[ws] = new SemaphoreSlim(1);
            var buffer = new byte[64 * 1024];
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    using var ms = new MemoryStream();
                    WebSocketReceiveResult r;
                    do
                    {
                        r = await ws.ReceiveAsync(buffer, ctx.RequestAborted);
                        ms.Write(buffer, 0, r.Count);
                    } while (!r.EndOfMessage);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    await SendAllAsync(Encoding.UTF8.GetString(ms.ToArray()), except: ws);
                }
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
            finally { _clients.TryRemove(ws, out _); }
        });
    }

    public void Publish(string text) => _ = SendAllAsync(text, except: null);

    private async Task SendAllAsync(string text, WebSocket? except)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        foreach (var (ws, gate) in _clients)
        {
            if (ws == except || ws.State != WebSocketState.Open) continue;
            await gate.WaitAsync();
            try { await ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
            catch (WebSocketException) { }
            finally { gate.Release(); }
        }
    }
}
