using System.Net.Http.Json;
using Garvora.Auth;
using System.Net.WebSockets;
using System.Text.Json;
using Garvora.RemoteSession.Contract;
using Garvora.RemoteSession.Coordinator;
using Garvora.RemoteSession.Host;

namespace Garvora.RemoteSession;

/// <summary>
/// The station's support client. Keeps the station's support code (cached on disk, refreshed from
/// the coordinator), offers a session under it when staff allow, or hosts the operator whose
/// request staff accept; while hosting, runs the operator's commands through a
/// <see cref="RemoteCommandHost"/> on the app's window. State changes are raised on the UI thread.
/// </summary>
public sealed class RemoteSupport : IDisposable
{
  private readonly RemoteSupportConfig _cfg;
  private readonly HttpClient          _http;
  private readonly Func<CancellationToken, Task<string?>> _token;
  private readonly Func<Uri?>          _relay;
  private readonly string              _codeCache;
  private readonly CancellationTokenSource _life = new();
  /// <summary>Grows with every offer or session started or dropped; a loop whose number is stale changes nothing.</summary>
  private int _run;
  private SupportChannel? _session;
  private Task? _refresh;
  private bool _disposed;

  /// <param name="relay">The coordinator's base address, read each time it is needed; null when none is set.</param>
  /// <param name="codeCache">The file the support code is kept in between starts.</param>
  public RemoteSupport(RemoteSupportConfig cfg, HttpClient http, Func<CancellationToken, Task<string?>> token,
                       Func<Uri?> relay, string codeCache)
  { _cfg = cfg; _http = http; _token = token; _relay = relay; _codeCache = codeCache; }

  /// <summary>The setting that points the client at the coordinator (e.g. <c>http://127.0.0.1:5090</c>); no address is built in.</summary>
  public const string RelayEnvVar = "GARVORA_REMOTE_RELAY";

  /// <summary>
  /// The client for a signed-in station: the session's id token authorizes it, and the coordinator is
  /// found through <see cref="RelayEnvVar"/>. Without the setting, offering fails as unreachable.
  /// </summary>
  public static RemoteSupport ForSession(SessionManager sessions, HttpClient http, string codeCache, RemoteSupportConfig cfg)
    => new(cfg, http, ct => sessions.CurrentIdTokenAsync(ct),
           () => Environment.GetEnvironmentVariable(RelayEnvVar) is { Length: > 0 } v
                   && Uri.TryCreate(v.TrimEnd('/') + "/", UriKind.Absolute, out var u) ? u : null,
           codeCache);

  /// <summary>Raised on the UI thread after <see cref="State"/>, <see cref="SupportCode"/> or <see cref="Incoming"/> changed.</summary>
  public event Action? Changed;

  public RemoteUiState State { get; private set; } = new RemoteUiState.Idle();

  /// <summary>The code an operator joins this station by; null until one is known.</summary>
  public string? SupportCode { get; private set; }

  /// <summary>The operator's request waiting for staff, while requests are watched.</summary>
  public IncomingRequest? Incoming { get; private set; }

  /// <summary>Shows the cached code at once, then asks the coordinator for the current one.</summary>
  public void RefreshCode()
  {
    if (SupportCode is null && ReadCache() is { } cached) { SupportCode = cached; Changed?.Invoke(); }
    if (_refresh is { IsCompleted: false }) return;
    _refresh = RefreshAsync();
  }

  private async Task RefreshAsync()
  {
    try
    {
      if (_relay() is not { } relay) return;
      using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(relay, "remote/code"))
      { Content = JsonContent.Create(new { code = SupportCode ?? ReadCache() }, options: SupportChannel.Json) };
      if (await _token(_life.Token) is { Length: > 0 } token) req.Headers.Authorization = new("Bearer", token);
      using var res = await _http.SendAsync(req, _life.Token);
      if (!res.IsSuccessStatusCode) return;
      var code = (await res.Content.ReadFromJsonAsync<JsonElement>(SupportChannel.Json, _life.Token)).GetProperty("code").GetString();
      if (string.IsNullOrEmpty(code)) return;
      WriteCache(code);
      await _cfg.Dispatcher.InvokeAsync(() =>
      {
        if (_disposed || code == SupportCode) return false;
        SupportCode = code;
        Changed?.Invoke();
        return true;
      });
    }
    // Offline the cached code stays.
    catch (Exception e) when (e is HttpRequestException or OperationCanceledException or JsonException
                                or KeyNotFoundException or InvalidOperationException or IOException) { }
  }

  private string? ReadCache()
  {
    try { return JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(_codeCache)).GetProperty("code").GetString(); }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException) { return null; }
  }

  private void WriteCache(string code)
  {
    try
    {
      Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_codeCache))!);
      File.WriteAllText(_codeCache, JsonSerializer.Serialize(new { code }));
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
  }

  /// <summary>Offers a session under the support code. Does nothing while one is offered or hosted.</summary>
  public void Allow()
  {
    if (State is RemoteUiState.Starting or RemoteUiState.Offering or RemoteUiState.Hosting) return;
    Begin(null);
  }

  /// <summary>Hosts the operator who asked. An offer still open gives way to it.</summary>
  public void Accept(IncomingRequest req)
  {
    if (State is RemoteUiState.Starting or RemoteUiState.Hosting) return;
    Incoming = null;
    Drop();
    Begin(req);
  }

  /// <summary>Tells the coordinator staff said no; the request leaves the panel at once.</summary>
  public void Decline(IncomingRequest req)
  {
    if (Incoming?.Id == req.Id) { Incoming = null; Changed?.Invoke(); }
    _ = DeclineAsync(req);
  }

  private async Task DeclineAsync(IncomingRequest req)
  {
    try
    {
      if (_relay() is not { } relay) return;
      using var msg = new HttpRequestMessage(HttpMethod.Post, new Uri(relay, $"remote/requests/{Uri.EscapeDataString(req.Id)}/decline"));
      if (await _token(_life.Token) is { Length: > 0 } token) msg.Headers.Authorization = new("Bearer", token);
      using var res = await _http.SendAsync(msg, _life.Token);
    }
    // A request that can't be declined expires on its own.
    catch (Exception e) when (e is HttpRequestException or OperationCanceledException) { }
  }

  /// <summary>Ends the offer or the session from this side.</summary>
  public void Cancel()
  {
    if (State is not (RemoteUiState.Starting or RemoteUiState.Offering or RemoteUiState.Hosting)) return;
    Drop();
    State = new RemoteUiState.Ended("client_cancel");
    Changed?.Invoke();
  }

  /// <summary>Asks the coordinator for more time; one request at a time.</summary>
  public void Extend()
  {
    if (State is not RemoteUiState.Hosting { CanExtend: true, Extending: false } h || _session is not { } ch) return;
    State = h with { Extending = true };
    Changed?.Invoke();
    _ = ch.SendAsync(new { t = "extend" }).ContinueWith(_ => { }, TaskScheduler.Default);
  }

  /// <summary>Clears an ended or failed session from the panel.</summary>
  public void Dismiss()
  {
    if (State is not (RemoteUiState.Ended or RemoteUiState.Failed)) return;
    State = new RemoteUiState.Idle();
    Changed?.Invoke();
  }

  /// <summary>Receives operators' requests until disposed; <see cref="Incoming"/> holds the latest.</summary>
  public IDisposable WatchRequests()
  {
    var cts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
    _ = WatchAsync(cts.Token);
    return new Unwatch(() =>
    {
      cts.Cancel();
      if (Incoming is null) return;
      Incoming = null;
      Changed?.Invoke();
    });
  }

  private async Task WatchAsync(CancellationToken ct)
  {
    try
    {
      if (SupportCode is null) await RefreshAsync();
      if (SupportCode is not { } code || _relay() is not { } relay) return;
      using var ch = await SupportChannel.OpenAsync(SupportChannel.WsUri(relay, "remote/watch", "code=" + Uri.EscapeDataString(code)),
                                                    await _token(ct), ct);
      await using var closing = ct.Register(() => _ = ch.CloseAsync());
      await foreach (var m in ch.ReadAllAsync(ct))
      {
        switch (Str(m, "t"))
        {
          case "request":
            var req = new IncomingRequest(Str(m, "id") ?? "", Int(m, "rev"), Long(m, "expiresAt"), Bool(m, "self"),
                                          Str(m, "scope") ?? "read", Str(m, "name"), Str(m, "kind"), Str(m, "firm"));
            Post(ct, () => Incoming = req);
            break;
          case "gone":
            var id = Str(m, "id");
            Post(ct, () => { if (Incoming?.Id == id) Incoming = null; });
            break;
        }
      }
    }
    catch (Exception e) when (e is not OutOfMemoryException) { }
    Post(ct, () => Incoming = null);
  }

  private void Post(CancellationToken ct, Action change) => _cfg.Dispatcher.Post(() =>
  {
    if (_disposed || ct.IsCancellationRequested) return;
    change();
    Changed?.Invoke();
  });

  /// <summary>Applies <paramref name="change"/> on the UI thread if run <paramref name="run"/> is still the current one.</summary>
  private void Post(int run, Action change) => _cfg.Dispatcher.Post(() =>
  {
    if (_disposed || run != Volatile.Read(ref _run)) return;
    change();
    Changed?.Invoke();
  });

  /// <summary>Drops the current offer or session without a state of its own: its loop goes stale.</summary>
  private void Drop()
  {
    Interlocked.Increment(ref _run);
    if (Interlocked.Exchange(ref _session, null) is { } ch)
      _ = ch.SendAsync(new { t = "end" }).ContinueWith(_ => ch.CloseAsync(), TaskScheduler.Default).Unwrap()
            .ContinueWith(_ => ch.Dispose(), TaskScheduler.Default);
  }

  private void Begin(IncomingRequest? req)
  {
    var run = Interlocked.Increment(ref _run);
    State = new RemoteUiState.Starting();
    Changed?.Invoke();
    _ = RunAsync(run, req);
  }

  private async Task RunAsync(int run, IncomingRequest? req)
  {
    string? ended = null;
    var failed = "network";
    RemoteCommandHost? host = null;
    SupportChannel? ch = null;
    try
    {
      if (SupportCode is null) await RefreshAsync();
      if (SupportCode is not { } code || _relay() is not { } relay) throw new SupportFailure("network");
      var marks = _cfg.Marks;
      var query = $"code={Uri.EscapeDataString(code)}&app={Uri.EscapeDataString(marks.App)}&name={Uri.EscapeDataString(marks.Name)}"
                + $"&version={Uri.EscapeDataString(_cfg.Version)}&platform={Uri.EscapeDataString(_cfg.Platform)}"
                + (req is null ? "" : $"&request={Uri.EscapeDataString(req.Id)}&rev={req.Rev}");
      ch = await SupportChannel.OpenAsync(SupportChannel.WsUri(relay, "remote/host", query), await _token(_life.Token), _life.Token);
      // Cancelled or replaced while connecting: the new connection is closed unused.
      if (run != Volatile.Read(ref _run)) { await ch.SendAsync(new { t = "end" }); await ch.CloseAsync(); return; }
      _session = ch;

      await foreach (var m in ch.ReadAllAsync(_life.Token))
      {
        switch (Str(m, "t"))
        {
          case "offer":
            var offerEnds = Long(m, "expiresAt");
            Post(run, () => State = new RemoteUiState.Offering(offerEnds));
            break;
          case "start":
            var scope = Str(m, "scope") ?? "read";
            host ??= await StartHostAsync(run, ch);
            host.Control = scope == "manage";
            var hosting = new RemoteUiState.Hosting(Str(m, "operator"), Str(m, "kind"), Str(m, "firm"), scope,
                                                    Long(m, "expiresAt"), host.IsHidden ? "paused" : "active", Bool(m, "canExtend"), false);
            Post(run, () => State = hosting);
            break;
          case "extended":
            var until = Long(m, "expiresAt");
            var more  = Bool(m, "canExtend");
            Post(run, () => { if (State is RemoteUiState.Hosting h) State = h with { ExpiresAt = until, CanExtend = more, Extending = false }; });
            break;
          case "cmd":
            if (host is not null) _ = ReplyAsync(ch, host, m);
            break;
          case "end":
            ended = Str(m, "reason") ?? "operator_end";
            break;
        }
        if (ended is not null) break;
      }
    }
    catch (SupportFailure f) { failed = f.Code; }
    catch (OperationCanceledException) when (_life.IsCancellationRequested) { }
    // Anything else that breaks the connection reads as the network: the panel never stays on Starting.
    catch (Exception e) when (e is not OutOfMemoryException) { }
    finally
    {
      host?.Dispose();
      if (ch is not null)
      {
        Interlocked.CompareExchange(ref _session, null, ch);
        await ch.CloseAsync();
        ch.Dispose();
      }
    }
    Post(run, () => State = ended is not null ? new RemoteUiState.Ended(ended) : new RemoteUiState.Failed(failed));
  }

  /// <summary>The command host on the app's window, its signals forwarded to the coordinator.</summary>
  private async Task<RemoteCommandHost> StartHostAsync(int run, SupportChannel ch)
  {
    var (frames, tree, commands) = await _cfg.Dispatcher.InvokeAsync(_cfg.Ports);
    var host = new RemoteCommandHost(frames, tree, commands, _cfg.Dispatcher);
    host.Signal += kind =>
    {
      if (kind is "hidden" or "shown")
      {
        var phase = kind == "hidden" ? "paused" : "active";
        // Raised on the UI thread already: the panel sees the phase at once.
        if (run == Volatile.Read(ref _run) && State is RemoteUiState.Hosting h && h.Phase != phase)
        {
          State = h with { Phase = phase };
          Changed?.Invoke();
        }
      }
      _ = ch.SendAsync(new { t = "signal", kind }).ContinueWith(_ => { }, TaskScheduler.Default);
    };
    await host.StartAsync();
    return host;
  }

  private async Task ReplyAsync(SupportChannel ch, RemoteCommandHost host, JsonElement m)
  {
    var id = m.TryGetProperty("id", out var i) ? i.Clone() : default;
    HostReply reply;
    try { reply = await host.RunAsync(m.GetProperty("cmd").Deserialize<NativeCmd>(SupportChannel.Json) ?? new NativeCmd()); }
    catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
    { reply = new HostReply(new Verdict("invalid", "cmd", null)); }
    var frame = reply.Frame is { } f ? await _cfg.Dispatcher.InvokeAsync(() => SupportChannel.FrameMessage(f)) : null;
    try { await ch.SendAsync(new { t = "reply", id, ok = reply.Verdict is null, verdict = reply.Verdict, tree = reply.Tree, frame }); }
    catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
  }

  private static string? Str(JsonElement m, string name)
    => m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

  private static long Long(JsonElement m, string name)
    => m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;

  private static int Int(JsonElement m, string name) => (int)Long(m, name);

  private static bool Bool(JsonElement m, string name)
    => m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

  public void Dispose()
  {
    if (_disposed) return;
    Drop();
    _disposed = true;
    _life.Cancel();
  }

  private sealed class Unwatch(Action off) : IDisposable
  {
    private bool _done;
    public void Dispose() { if (_done) return; _done = true; off(); }
  }
}
