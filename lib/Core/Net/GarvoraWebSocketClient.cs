/*
 * Keeps a live WebSocket feed to the cloud open in the background and reports each incoming text
 * message and every change of state. Start runs RunAsync once on the thread pool. Each pass gets
 * the current sign-in id token, adds it to the URL, connects through the transport and raises
 * Message for every whole message until the server closes. On a drop or an error it logs, clears
 * the connection, marks the feed Closed and pauses before the next try. SendTextAsync can only use
 * the connection of the pass that is running. DisposeAsync stops the loop and waits for it to
 * finish.
 */
using System.Net.WebSockets;
using System.Text;
using Garvora.Auth;
using Garvora.Core.Support;

namespace Garvora.Core.Net;

/// <summary>
/// Соединение кассы с живой лентой облака (WebSocket, id-токен входа в параметре token): держится, пока клиент
/// запущен, и поднимается заново после обрыва с паузой <c>retryDelay</c> (по умолчанию 1, 2, 4… до 30 с).
/// Каждое текстовое сообщение ленты — <see cref="Message"/>.
/// </summary>
public sealed class GarvoraWebSocketClient : IAsyncDisposable
{
    private readonly SessionManager _sessions;
    private readonly Func<string> _url;
    private readonly IWsTransport _transport;
    private readonly Func<int, TimeSpan> _retryDelay;
    private readonly ICoreLog _log;
    private readonly CancellationTokenSource _stop = new();
    private IWsConnection? _conn;
    private Task? _loop;

    public GarvoraWebSocketClient(SessionManager sessions, Func<string> url, IWsTransport? transport,
        Func<int, TimeSpan>? retryDelay, ICoreLog log)
    {
        _sessions = sessions;
        _url = url;
        _transport = transport ?? new PlainWsTransport();
        // The default pause doubles with each failed try and is capped at 30 s: n=1 gives 2 s, n=4
        // gives 16 s, and n=5 or more gives 30 s.
        _retryDelay = retryDelay ?? (n => TimeSpan.FromSeconds(Math.Min(30, Math.Pow(2, Math.Min(n, 5)))));
        _log = log;
    }

    public WsState State { get; private set; } = WsState.Closed;
    public event Action<WsState>? StateChanged;
    public event Action<string>? Message;

    /// <summary>Запускает соединение (повторный вызов ничего не делает).</summary>
    public void Start() => _loop ??= Task.Run(() => RunAsync(_stop.Token));

    /// <summary>Отправляет кадр в ленту; соединения нет — <see cref="InvalidOperationException"/>.</summary>
    public Task SendTextAsync(string text, CancellationToken ct) =>
        (_conn ?? throw new InvalidOperationException("лента облака не подключена")).SendTextAsync(text, ct);

    private void SetState(WsState state)
    {
        // StateChanged is raised only when the value really changes.
        if (State == state) return;
        State = state;
        StateChanged?.Invoke(state);
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                SetState(WsState.Connecting);
                // If there is no token, the throw is caught below like any other failure, so the
                // loop retries after a pause.
                var token = await _sessions.CurrentIdTokenAsync(ct) ?? throw new InvalidOperationException("нет входа");
                var url = _url();
                var uri = new Uri(url + (url.Contains('?') ? "&" : "?") + "token=" + Uri.EscapeDataString(token));
                // The connection is disposed when the try block is left, whether it ended normally
                // or by an exception.
                await using var conn = await _transport.ConnectAsync(uri, ct);
                _conn = conn;
                // A successful connect resets the backoff, so the next drop starts again from the
                // shortest pause.
                attempt = 0;
                SetState(WsState.Open);
                // A null result means the server sent a close. An orderly close also goes through
                // Closed and the retry pause.
                while (await conn.ReceiveTextAsync(ct) is { } text)
                {
                    Message?.Invoke(text);
                }
            }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // The filter keeps a cancellation caused by stopping out of this handler. That
                // exception leaves RunAsync after the finally block runs, and DisposeAsync absorbs
                // it.
                _log.Warn("ws", "лента облака: соединение прервано", e);
            }
            finally
            {
                _conn = null;
                SetState(WsState.Closed);
            }
            try
            {
                // Cancelling during the pause ends the loop quietly, without logging.
                await Task.Delay(_retryDelay(++attempt), ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync();
        if (_loop is { } loop)
        {
            // This absorbs the cancellation that escapes RunAsync, so disposing after Start does
            // not throw it.
            try { await loop; } catch (OperationCanceledException) { }
        }
        // The token source is disposed only after the loop has finished with its token.
        _stop.Dispose();
    }

    /// <summary>Соединение без своих заголовков (когда приложение не дало транспорт).</summary>
    private sealed class PlainWsTransport : IWsTransport
    {
        public async Task<IWsConnection> ConnectAsync(Uri uri, CancellationToken ct)
        {
            var ws = new ClientWebSocket();
            try
            {
                await ws.ConnectAsync(uri, ct);
            }
            catch
            {
                ws.Dispose();
                throw;
            }
            return new Connection(ws);
        }
    }

    private sealed class Connection(ClientWebSocket ws) : IWsConnection
    {
        /// <summary>
        /// ClientWebSocket allows one send at a time, so concurrent callers are put in a queue
        /// here.
        /// </summary>
        private readonly SemaphoreSlim _send = new(1, 1);

        public int? CloseCode => ws.CloseStatus is { } s ? (int)s : null;

        public async Task SendTextAsync(string text, CancellationToken ct)
        {
            await _send.WaitAsync(ct);
            try { await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, ct); }
            finally { _send.Release(); }
        }

        public async Task<string?> ReceiveTextAsync(CancellationToken ct)
        {
            // A fresh 16 KiB buffer receives each frame. The frames are collected until
            // EndOfMessage and then decoded as UTF-8 together, so a character split across frames
            // still decodes correctly.
            var buffer = new byte[16 * 1024];
            using var ms = new MemoryStream();
            while (true)
            {
                var r = await ws.ReceiveAsync(buffer, ct);
                if (r.MessageType == WebSocketMessageType.Close) return null;
                ms.Write(buffer, 0, r.Count);
                if (r.EndOfMessage) return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public ValueTask DisposeAsync()
        {
            ws.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
