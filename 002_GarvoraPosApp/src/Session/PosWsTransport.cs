/*
 * Provides WebSocket connections for the POS session through the IWsTransport abstraction.
 * ConnectAsync builds a ClientWebSocket, reads the admin base from the delegate on each call,
 * reduces it to an origin with OriginOf, then connects and wraps the socket in Connection.
 * Connection serialises sends with a one-slot semaphore and reassembles fragmented frames into
 * whole text messages. Receive errors and close frames both come back as null, so callers see a
 * single end-of-stream signal, and DisposeAsync attempts a bounded close before releasing the
 * socket and semaphore.
 */
using System.Net.WebSockets;
using System.Text;
using Garvora.Core.Net;

namespace Garvora.Pos.App.Session;

// Sends the admin origin as the Origin header of every WebSocket connection, so the
// server's origin allowlist accepts it.
public sealed class PosWsTransport : IWsTransport
{
    /// <summary>
    /// Invoked on each connect, so a changed admin base applies to the next connection.
    /// </summary>
    private Func<string> _origin;
    public PosWsTransport(Func<string> origin)
    {
        _origin = origin;
    }

    public async Task<IWsConnection> ConnectAsync(Uri uri, CancellationToken ct)
    {
        ClientWebSocket ws = new ClientWebSocket();
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        try
        {
            // A null origin means the header is left unset rather than sent malformed.
            string? origin = PosWsTransport.OriginOf(_origin());
            if (origin != null)
            {
                // RFC 6454: no userinfo, path, query or fragment in an Origin.
                ws.Options.SetRequestHeader("Origin", origin);
            }
            await ws.ConnectAsync(uri, ct).ConfigureAwait(continueOnCapturedContext: false);
        }
        catch
        {
            // Disposing before rethrowing means a failed connect never leaks the socket.
            ws.Dispose();
            throw;
        }
        return new PosWsTransport.Connection(ws);
    }

    public static string? OriginOf(string adminBase)
    {
        try
        {
            bool flag = Uri.TryCreate(adminBase?.Trim(), UriKind.Absolute, out var result);
            if (flag)
            {
                string scheme = result!.Scheme;
                flag = scheme == "https" || scheme == "http";
            }
            return flag ? result!.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped) : null;
        }
        catch (Exception)
        {
            // Any parse failure is treated like a non-http(s) scheme.
            return null;
        }
    }

    private sealed class Connection : IWsConnection, IAsyncDisposable
    {
        private ClientWebSocket _ws;
        /// <summary>
        /// A single slot ensures only one SendAsync is outstanding on the socket at a time.
        /// </summary>
        private readonly SemaphoreSlim _send;
        public Connection(ClientWebSocket ws)
        {
            _ws = ws;
            _send = new SemaphoreSlim(1, 1);
        }

        public int? CloseCode
        {
            get
            {
                WebSocketCloseStatus? closeStatus = _ws.CloseStatus;
                if (!closeStatus.HasValue)
                {
                    // Null until the socket has a close status.
                    return default(int?);
                }
                return new int?((int)closeStatus.GetValueOrDefault());
            }
        }

        public async Task SendTextAsync(string text, CancellationToken ct)
        {
            await _send.WaitAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
            try
            {
                await _ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(continueOnCapturedContext: false);
            }
            finally
            {
                _send.Release();
            }
        }

        public async Task<string?> ReceiveTextAsync(CancellationToken ct)
        {
            // The buffer is reused for each frame, and the stream collects frames until
            // EndOfMessage, so messages larger than 16 KiB are still returned whole.
            byte[] buf = new byte[16384];
            using MemoryStream msg = new MemoryStream();
            while (true)
            {
                WebSocketReceiveResult r;
                try
                {
                    r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), ct).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (WebSocketException)
                {
                    // A socket error is reported as null, the same as a close frame.
                    return null;
                }
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    return null;
                }
                msg.Write(buf, 0, r.Count);
                if (r.EndOfMessage)
                {
                    break;
                }
            }
            return Encoding.UTF8.GetString(msg.ToArray());
        }

        public async ValueTask DisposeAsync()
        {
            try
            {
                // The close handshake is only attempted on an open socket and is capped at two
                // seconds.
                if (_ws.State == WebSocketState.Open)
                {
                    using CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, cts.Token).ConfigureAwait(continueOnCapturedContext: false);
                }
            }
            catch (Exception ex) when (ex is WebSocketException || ex is OperationCanceledException || ex is ObjectDisposedException)
            {
            }
            // Runs even if the close failed or timed out.
            _ws.Dispose();
            _send.Dispose();
        }
    }
}
