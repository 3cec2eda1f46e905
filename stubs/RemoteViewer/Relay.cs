// Stand-in part: the remote-support coordinator (relay). It hands stations their support codes, lets a
// station offer a session under its code or take an operator's request, pairs it with the operator's
// viewer and passes their messages through, and keeps the session's clock (offer wait, session length,
// extensions). Any non-empty bearer token is taken as signed in: it is not the real sign-in check.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace Garvora.RemoteViewerStub;

/// <summary>How long things last, in seconds, and how often a session may be extended.</summary>
public sealed record Rules(int Offer, int Session, int Extend, int MaxExtends, int Request);

public static class Relay
{
    /// <summary>Builds the relay. Settings: <c>--port N</c> (or GARVORA_REMOTE_RELAY_PORT; 0 picks a free one),
    /// <c>--offer-ttl</c>, <c>--session-ttl</c>, <c>--extend</c>, <c>--max-extends</c>, <c>--request-ttl</c>.
    /// It binds 127.0.0.1 only.</summary>
    public static WebApplication Build(string[] args)
    {
        int Num(string name, string? env, int fallback) => int.Parse(Program.Arg(args, name, env) ?? fallback.ToString());
        var port = Num("--port", "GARVORA_REMOTE_RELAY_PORT", 5090);
        var rules = new Rules(Num("--offer-ttl", null, 600), Num("--session-ttl", null, 1800), Num("--extend", null, 1800),
                              Num("--max-extends", null, 2), Num("--request-ttl", null, 120));

        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseKestrel(k => k.Listen(IPAddress.Loopback, port));
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.UseWebSockets();

        var stations = new Stations(rules);
        app.MapPost("/remote/code", async (HttpContext ctx) =>
        {
            if (!Stations.Authorized(ctx)) return Results.Unauthorized();
            string? wanted = null;
            try { wanted = (await JsonDocument.ParseAsync(ctx.Request.Body)).RootElement.GetProperty("code").GetString(); }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException) { }
            return Results.Json(new { code = stations.Code(wanted) });
        });
        app.Map("/remote/host", stations.HostAsync);
        app.Map("/remote/view", stations.ViewAsync);
        app.Map("/remote/watch", stations.WatchAsync);
        app.MapPost("/remote/requests/{id}/decline", (HttpContext ctx, string id) =>
            !Stations.Authorized(ctx) ? Results.Unauthorized() : stations.Decline(id) ? Results.Ok() : Results.NotFound());

        app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"[remote-relay] {string.Join(", ", app.Urls)}"));
        return app;
    }
}

public sealed class Stations(Rules rules)
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Station> _byCode = new();

    internal static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    internal static bool Authorized(HttpContext ctx)
        => ctx.Request.Headers.Authorization.ToString() is { Length: > 7 } a && a.StartsWith("Bearer ", StringComparison.Ordinal);

    /// <summary>The station's code: the one it already has when it is a well-formed code, else a new one.</summary>
    public string Code(string? wanted)
    {
        lock (_gate)
        {
            if (wanted is { Length: 9 } && wanted.All(char.IsAsciiDigit))
            {
                _byCode.TryAdd(wanted, new Station());
                return wanted;
            }
            string code;
            do code = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
            while (_byCode.ContainsKey(code));
            _byCode[code] = new Station();
            return code;
        }
    }

    private Station? Find(HttpContext ctx)
    {
        lock (_gate) return _byCode.GetValueOrDefault(ctx.Request.Query["code"].ToString());
    }

    /// <summary>The station's side: offers a session under its code, or takes the request it names.</summary>
    public async Task HostAsync(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        if (!Authorized(ctx)) { ctx.Response.StatusCode = 401; return; }
        if (Find(ctx) is not { } station) { ctx.Response.StatusCode = 404; return; }
        var q = ctx.Request.Query;
        var hello = new Hello(q["app"].ToString(), q["name"].ToString(), q["version"].ToString(), q["platform"].ToString());
        var requestId = q["request"].ToString();

        Request? req = null;
        Offer? offer = null;
        Session? session = null;
        lock (_gate)
        {
            if (station.Live is not null) { ctx.Response.StatusCode = 409; return; }
            if (requestId.Length > 0)
            {
                if (!station.Requests.Remove(requestId, out req) || req.ExpiresAt < Now) { ctx.Response.StatusCode = 410; return; }
                // A station taking a request gives up its own open offer; that connection is closing.
                station.Offer = null;
            }
            else if (station.Offer is not null) { ctx.Response.StatusCode = 409; return; }
            else station.Offer = offer = new Offer(hello, Now + rules.Offer * 1000L);
        }
        var device = new Peer(await ctx.WebSockets.AcceptWebSocketAsync());

        if (req is not null)
        {
            session = new Session(this, station, device, rules) { Viewer = req.Viewer };
            lock (_gate) station.Live = session;
            req.Outcome.TrySetResult(session);
            await Gone(station, req.Id);
            await session.StartAsync(hello, req.Operator);
        }
        else
        {
            offer!.Device = device;
            await device.SendAsync(new { t = "offer", expiresAt = offer.ExpiresAt });
            _ = ExpireOfferAsync(station, offer);
        }

        var ended = false;
        string? text;
        while ((text = await device.ReceiveAsync()) is not null)
        {
            session ??= offer?.Session;
            var kind = Peer.Kind(text);
            if (session is null)
            {
                if (kind == "end") { ended = true; break; }
                continue;
            }
            if (kind == "extend") await session.ExtendAsync();
            else if (kind == "end") { ended = true; break; }
            else if (session.Viewer is { } viewer) await viewer.SendTextAsync(text);
        }
        lock (_gate) if (station.Offer == offer) station.Offer = null;
        session ??= offer?.Session;
        if (session is not null) await session.FinishAsync(null, ended ? "client_cancel" : "device_gone");
        await device.CloseAsync();
    }

    private async Task ExpireOfferAsync(Station station, Offer offer)
    {
        await Task.Delay(TimeSpan.FromMilliseconds(Math.Max(0, offer.ExpiresAt - Now)));
        lock (_gate)
        {
            if (station.Offer != offer) return;
            station.Offer = null;
        }
        await offer.Device!.SendAsync(new { t = "end", reason = "offer_expired" });
        await offer.Device.CloseAsync();
    }

    /// <summary>The operator's side: joins an open offer, or asks to join and waits for staff.</summary>
    public async Task ViewAsync(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        if (Find(ctx) is not { } station) { ctx.Response.StatusCode = 404; return; }
        var q = ctx.Request.Query;
        var op = new Operator(q["name"].ToString() is { Length: > 0 } n ? n : null, q["kind"].ToString() is { Length: > 0 } k ? k : "garvora",
                              q["firm"].ToString() is { Length: > 0 } f ? f : null, q["scope"] == "read" ? "read" : "manage", q["self"] == "1");
        Session session;
        Peer viewer;
        Hello hello = new("", "", "", "");
        Task<string?>? first = null;

        if (q["request"] == "1")
        {
            viewer = new Peer(await ctx.WebSockets.AcceptWebSocketAsync());
            var req = new Request(Guid.NewGuid().ToString("N")[..12], 1, Now + rules.Request * 1000L, op, viewer);
            List<Peer> watchers;
            lock (_gate)
            {
                station.Requests[req.Id] = req;
                watchers = [.. station.Watchers];
            }
            foreach (var w in watchers) await w.SendAsync(req.Message());
            await viewer.SendAsync(new { t = "waiting", id = req.Id, expiresAt = req.ExpiresAt });

            first = viewer.ReceiveAsync();
            await Task.WhenAny(req.Outcome.Task, first, Task.Delay(TimeSpan.FromMilliseconds(Math.Max(0, req.ExpiresAt - Now))));
            bool open;
            lock (_gate) open = station.Requests.Remove(req.Id);
            // Still listed: nobody took it. Declined: the decline took it off the list.
            if (open) req.Outcome.TrySetResult(null);
            if (await req.Outcome.Task is not { } taken)
            {
                if (open) await Gone(station, req.Id);
                await viewer.SendAsync(new { t = req.Declined ? "declined" : "expired" });
                await viewer.CloseAsync();
                return;
            }
            session = taken;
        }
        else
        {
            lock (_gate)
            {
                if (station.Offer is not { Device: { } device } offer || station.Live is not null) { ctx.Response.StatusCode = 409; return; }
                station.Offer = null;
                hello = offer.Hello;
                session = new Session(this, station, device, rules);
                station.Live = session;
                offer.Session = session;
            }
            viewer = new Peer(await ctx.WebSockets.AcceptWebSocketAsync());
            session.Viewer = viewer;
            await session.StartAsync(hello, op);
        }

        var text = first is null ? await viewer.ReceiveAsync() : await first;
        while (text is not null)
        {
            await session.Device.SendTextAsync(text);
            text = await viewer.ReceiveAsync();
        }
        await session.FinishAsync("operator_end", null);
    }

    /// <summary>A station listening for operators' requests while its support panel is open.</summary>
    public async Task WatchAsync(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        if (!Authorized(ctx)) { ctx.Response.StatusCode = 401; return; }
        if (Find(ctx) is not { } station) { ctx.Response.StatusCode = 404; return; }
        var peer = new Peer(await ctx.WebSockets.AcceptWebSocketAsync());
        List<Request> pending;
        lock (_gate)
        {
            station.Watchers.Add(peer);
            pending = station.Requests.Values.Where(r => r.ExpiresAt > Now).ToList();
        }
        foreach (var r in pending) await peer.SendAsync(r.Message());
        while (await peer.ReceiveAsync() is not null) { }
        lock (_gate) station.Watchers.Remove(peer);
    }

    public bool Decline(string id)
    {
        Station? station;
        Request? req = null;
        lock (_gate)
        {
            station = _byCode.Values.FirstOrDefault(s => s.Requests.Remove(id, out req));
            if (station is null || req is null) return false;
        }
        req.Declined = true;
        req.Outcome.TrySetResult(null);
        _ = Gone(station, id);
        return true;
    }

    private async Task Gone(Station station, string id)
    {
        List<Peer> watchers;
        lock (_gate) watchers = [.. station.Watchers];
        foreach (var w in watchers) await w.SendAsync(new { t = "gone", id });
    }

    internal void Ended(Station station, Session session)
    {
        lock (_gate) if (station.Live == session) station.Live = null;
    }
}

public sealed record Hello(string App, string Name, string Version, string Platform);

public sealed record Operator(string? Name, string Kind, string? Firm, string Scope, bool Self);

internal sealed class Station
{
    public Offer? Offer;
    public Session? Live;
    public readonly Dictionary<string, Request> Requests = new();
    public readonly List<Peer> Watchers = [];
}

internal sealed class Offer(Hello hello, long expiresAt)
{
    public Hello Hello { get; } = hello;
    public long ExpiresAt { get; } = expiresAt;
    public Peer? Device { get; set; }
    public volatile Session? Session;
}

internal sealed class Request(string id, int rev, long expiresAt, Operator op, Peer viewer)
{
    public string Id { get; } = id;
    public long ExpiresAt { get; } = expiresAt;
    public Operator Operator { get; } = op;
    public Peer Viewer { get; } = viewer;
    public bool Declined { get; set; }
    public TaskCompletionSource<Session?> Outcome { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public object Message() => new
    {
        t = "request", id = Id, rev, expiresAt = ExpiresAt, self = Operator.Self, scope = Operator.Scope,
        name = Operator.Name, kind = Operator.Kind, firm = Operator.Firm,
    };
}

/// <summary>A paired station and operator: start, extensions, the clock and the end.</summary>
internal sealed class Session(Stations stations, Station station, Peer device, Rules rules)
{
    private int _finished;
    private int _extends;

    public Peer Device { get; } = device;
    public Peer? Viewer { get; set; }
    public long ExpiresAt { get; private set; }

    private bool CanExtend => _extends < rules.MaxExtends;

    public async Task StartAsync(Hello hello, Operator op)
    {
        ExpiresAt = Stations.Now + rules.Session * 1000L;
        await Device.SendAsync(new { t = "start", @operator = op.Name, kind = op.Kind, firm = op.Firm, scope = op.Scope, expiresAt = ExpiresAt, canExtend = CanExtend });
        await Viewer!.SendAsync(new { t = "started", app = hello.App, name = hello.Name, version = hello.Version, platform = hello.Platform, expiresAt = ExpiresAt });
        _ = ClockAsync();
    }

    /// <summary>Adds time while extensions are left; past the limit the end stays where it is.</summary>
    public async Task ExtendAsync()
    {
        if (CanExtend)
        {
            _extends++;
            ExpiresAt += rules.Extend * 1000L;
        }
        await Device.SendAsync(new { t = "extended", expiresAt = ExpiresAt, canExtend = CanExtend });
        if (Viewer is { } v) await v.SendAsync(new { t = "extended", expiresAt = ExpiresAt });
    }

    private async Task ClockAsync()
    {
        while (Volatile.Read(ref _finished) == 0)
        {
            var left = ExpiresAt - Stations.Now;
            if (left <= 0)
            {
                await FinishAsync("expired", "expired");
                return;
            }
            await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(left, 1000)));
        }
    }

    /// <summary>Ends once: tells each side that is told, closes both.</summary>
    public async Task FinishAsync(string? toDevice, string? toViewer)
    {
        if (Interlocked.Exchange(ref _finished, 1) == 1) return;
        stations.Ended(station, this);
        if (toDevice is not null) await Device.SendAsync(new { t = "end", reason = toDevice });
        if (toViewer is not null && Viewer is { } v) await v.SendAsync(new { t = "end", reason = toViewer });
        await Device.CloseAsync();
        if (Viewer is { } viewer) await viewer.CloseAsync();
    }
}
