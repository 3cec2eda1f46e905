// Stand-in part: the operator's viewer. It joins a station by its support code through the relay (or asks
// to join and waits for staff), asks for a frame and the UI tree, taps a node and prints what came back.
// Not a real viewer: no live picture, no pointer, one fixed round of commands.
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;

namespace Garvora.RemoteViewerStub;

public static class Viewer
{
    public static async Task<int> RunAsync(string[] args)
    {
        string? A(string name, string? env = null) => Program.Arg(args, name, env);
        var relay = A("--relay", "GARVORA_REMOTE_RELAY");
        var code = A("--code");
        if (relay is null || code is null)
        {
            Console.Error.WriteLine("view --relay URL --code CODE [--request] [--scope manage|read] [--name N] [--kind K] [--firm F] [--tap ID] [--out DIR]");
            return 2;
        }
        var query = new Dictionary<string, string?>
        {
            ["name"] = A("--name") ?? "Оператор", ["kind"] = A("--kind") ?? "garvora", ["firm"] = A("--firm"),
            ["scope"] = A("--scope") ?? "manage", ["request"] = args.Contains("--request") ? "1" : null,
        };
        ViewerSession view;
        try { view = await ViewerSession.ConnectAsync(new Uri(relay), code, query); }
        catch (WebSocketException e)
        {
            // 404: no such code; 409: the station offers no session (ask with --request instead).
            Console.WriteLine($"[viewer] could not join {code}: {e.Message}");
            return 1;
        }
        using var _ = view;
        Console.WriteLine($"[viewer] joined {code}, waiting for the station…");
        var start = await view.WaitStartedAsync();
        if (start.GetProperty("t").GetString() != "started")
        {
            Console.WriteLine($"[viewer] not started: {start}");
            return 1;
        }
        Console.WriteLine($"[viewer] started: {start}");

        var outDir = A("--out") ?? ".";
        Directory.CreateDirectory(outDir);
        var frame = await view.AskAsync(new { op = "frame" });
        if (frame.TryGetProperty("frame", out var f))
        {
            var path = Path.Combine(outDir, "frame.png");
            await File.WriteAllBytesAsync(path, Convert.FromBase64String(f.GetProperty("png").GetString()!));
            Console.WriteLine($"[viewer] frame {f.GetProperty("w")}x{f.GetProperty("h")} -> {path}");
        }
        else Console.WriteLine($"[viewer] frame: {frame}");

        var tree = await view.AskAsync(new { op = "tree" });
        string? target = A("--tap");
        if (tree.TryGetProperty("tree", out var t))
        {
            await File.WriteAllTextAsync(Path.Combine(outDir, "tree.json"), t.ToString());
            foreach (var n in t.GetProperty("nodes").EnumerateArray())
            {
                var id = n.GetProperty("id").GetString();
                var role = n.GetProperty("role").GetString();
                Console.WriteLine($"  {new string(' ', 2 * n.GetProperty("depth").GetInt32())}{role} {id} \"{(n.TryGetProperty("label", out var l) ? l.GetString() : "")}\"");
                if (target is null && role == "button") target = id;
            }
        }
        else Console.WriteLine($"[viewer] tree: {tree}");

        if (target is not null)
            Console.WriteLine($"[viewer] tap {target}: {await view.AskAsync(new { op = "tap", tag = target })}");
        await view.CloseAsync();
        return 0;
    }
}

/// <summary>One viewer connection: replies matched to their commands by id, everything else queued as events.</summary>
public sealed class ViewerSession : IDisposable
{
    private readonly ClientWebSocket _ws;
    private readonly Peer _peer;
    private readonly Dictionary<long, TaskCompletionSource<JsonElement>> _pending = new();
    private readonly Channel<JsonElement> _events = Channel.CreateUnbounded<JsonElement>();
    private long _next;

    private ViewerSession(ClientWebSocket ws)
    {
        _ws = ws;
        _peer = new Peer(ws);
        _ = ReadAsync();
    }

    public static async Task<ViewerSession> ConnectAsync(Uri relay, string code, IDictionary<string, string?> query)
    {
        var q = string.Join("&", query.Where(kv => kv.Value is not null).Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value!)));
        var b = new UriBuilder(new Uri(relay, "/remote/view")) { Query = "code=" + Uri.EscapeDataString(code) + (q.Length > 0 ? "&" + q : "") };
        b.Scheme = b.Scheme == "https" ? "wss" : "ws";
        var ws = new ClientWebSocket();
        await ws.ConnectAsync(b.Uri, CancellationToken.None);
        return new ViewerSession(ws);
    }

    private async Task ReadAsync()
    {
        string? text;
        while ((text = await _peer.ReceiveAsync()) is not null)
        {
            var m = JsonDocument.Parse(text).RootElement.Clone();
            if (m.GetProperty("t").GetString() == "reply" && m.TryGetProperty("id", out var id))
            {
                TaskCompletionSource<JsonElement>? waiter;
                lock (_pending) _pending.Remove(id.GetInt64(), out waiter);
                waiter?.TrySetResult(m);
            }
            else await _events.Writer.WriteAsync(m);
        }
        _events.Writer.TryComplete();
        lock (_pending)
            foreach (var w in _pending.Values) w.TrySetException(new WebSocketException("closed"));
    }

    /// <summary>The next message that is not a reply (started, waiting, signal, end…).</summary>
    public async Task<JsonElement> NextEventAsync(CancellationToken ct = default) => await _events.Reader.ReadAsync(ct);

    /// <summary>Waits past "waiting" and signals for the session to start, or for the reason it won't.</summary>
    public async Task<JsonElement> WaitStartedAsync(CancellationToken ct = default)
    {
        while (true)
        {
            var m = await NextEventAsync(ct);
            if (m.GetProperty("t").GetString() is "started" or "declined" or "expired" or "end") return m;
        }
    }

    public Task<JsonElement> AskAsync(object cmd)
    {
        var id = Interlocked.Increment(ref _next);
        var waiter = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_pending) _pending[id] = waiter;
        _ = _peer.SendAsync(new { t = "cmd", id, cmd });
        return waiter.Task;
    }

    public Task CloseAsync() => _peer.CloseAsync();

    public void Dispose() => _ws.Dispose();
}
