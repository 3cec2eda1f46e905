using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Garvora.RemoteSession.Contract;

namespace Garvora.RemoteSession.Coordinator;

/// <summary>A refusal from the coordinator, by the code the support panel shows.</summary>
public sealed class SupportFailure(string code) : Exception(code)
{
  public string Code { get; } = code;
}

/// <summary>
/// One WebSocket to the coordinator carrying JSON messages, each with its kind in <c>t</c>.
/// A refused upgrade is mapped to the panel's codes: 401/403 <c>unauthorized</c>, 409
/// <c>remote_busy</c>, 404/410 <c>request_gone</c>, anything else <c>network</c>.
/// </summary>
public sealed class SupportChannel : IDisposable
{
  public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
  {
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
  };

  private readonly ClientWebSocket _ws;
  private readonly SemaphoreSlim   _send = new(1, 1);

  private SupportChannel(ClientWebSocket ws) => _ws = ws;

  /// <summary>The coordinator's WebSocket address for <paramref name="path"/>: http becomes ws, https wss.</summary>
  public static Uri WsUri(Uri relay, string path, string query)
  {
    var b = new UriBuilder(new Uri(relay, path)) { Query = query };
    b.Scheme = b.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
    return b.Uri;
  }

  public static async Task<SupportChannel> OpenAsync(Uri uri, string? token, CancellationToken ct)
  {
    var ws = new ClientWebSocket();
    ws.Options.CollectHttpResponseDetails = true;
    if (!string.IsNullOrEmpty(token)) ws.Options.SetRequestHeader("Authorization", "Bearer " + token);
    try
    {
      await ws.ConnectAsync(uri, ct);
      return new SupportChannel(ws);
    }
    catch (WebSocketException)
    {
      var status = ws.HttpStatusCode;
      ws.Dispose();
      throw new SupportFailure(status switch
      {
        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => "unauthorized",
        HttpStatusCode.Conflict                                  => "remote_busy",
        HttpStatusCode.NotFound or HttpStatusCode.Gone           => "request_gone",
        _                                                        => "network",
      });
    }
  }

  public async Task SendAsync(object message)
  {
    var bytes = JsonSerializer.SerializeToUtf8Bytes(message, Json);
    await _send.WaitAsync();
    try { await _ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
    finally { _send.Release(); }
  }

  /// <summary>Messages until the coordinator closes; a dropped connection throws.</summary>
  public async IAsyncEnumerable<JsonElement> ReadAllAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
  {
    var buffer = new byte[16 * 1024];
    var message = new MemoryStream();
    while (true)
    {
      var r = await _ws.ReceiveAsync(buffer, ct);
      if (r.MessageType == WebSocketMessageType.Close) yield break;
      message.Write(buffer, 0, r.Count);
      if (!r.EndOfMessage) continue;
      using var doc = JsonDocument.Parse(message.ToArray());
      message.SetLength(0);
      yield return doc.RootElement.Clone();
    }
  }

  /// <summary>Closes politely; a connection already gone is left as it is.</summary>
  public async Task CloseAsync()
  {
    try
    {
      if (_ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
        await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
    }
    catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
  }

  public void Dispose() => _ws.Dispose();

  /// <summary>A frame as the viewer gets it: size, scale and the pixels as PNG.</summary>
  public static object FrameMessage(WindowCapture f)
  {
    using var bmp = new WriteableBitmap(new PixelSize(f.Width, f.Height), new Vector(96 * f.Scale, 96 * f.Scale),
                                        PixelFormat.Bgra8888, AlphaFormat.Premul);
    using (var fb = bmp.Lock())
    {
      for (var y = 0; y < f.Height; y++)
        System.Runtime.InteropServices.Marshal.Copy(f.Bgra, y * f.Width * 4, fb.Address + y * fb.RowBytes, f.Width * 4);
    }
    using var png = new MemoryStream();
    bmp.Save(png);
    return new { w = f.Width, h = f.Height, scale = f.Scale, png = Convert.ToBase64String(png.ToArray()) };
  }
}
