using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Core.Platform;
using Garvora.Core.Support;
using Garvora.Device;
using Garvora.Orders.State;
using Garvora.Sync.Autonomy;

namespace Garvora.Sync;

/// <summary>
/// Откуда пришла лента заказов, когда не из своего облака: касса-соседка по сети точки (мост), её имя, когда она
/// сама получила ленту (мс Unix) и достаёт ли она облако.
/// </summary>
public sealed record LanFeedSource(string? Name, long? AsOfMs, bool CloudReachable, bool Bridge = true);

/// <summary>
/// Лента заказов между кассами одной точки по локальной сети. Каждая касса отдаёт соседям последнюю ленту, которую
/// получила из облака; касса без облака берёт ленту у соседа. Адреса — в <c>lan.json</c> в папке данных:
/// <c>{ "listen": "127.0.0.1:9131", "peers": ["127.0.0.1:9132"], "name": "Касса 1" }</c>; нет файла — сети нет.
/// Запрос и ответ — по одной строке JSON на соединение.
/// </summary>
public sealed partial class PosLan : IAsyncDisposable
{
    private readonly AppDataLayout _layout;
    private readonly ICoreLog _log;
    private readonly SyncRuntime? _sync;
    private string? _location;

    public PosLan(AuthServices auth, AppDataLayout layout, SyncRuntime sync, OrdersMonitorController monitor, ICoreLog log,
        Func<PosStation?> autonomy)
    {
        _layout = layout;
        _sync = sync;
        _log = log;
    }

    /// <summary>Лента пришла от соседа (мост); null — своя, из облака.</summary>
    public StateCell<LanFeedSource?> Source { get; } = new(null);

    /// <summary>Узел кассы в сети точки; null — сеть не настроена или точка не выбрана.</summary>
    public PosLanNode? Runtime { get; private set; }

    /// <summary>Касса работает на точке: узел отдаёт и спрашивает ленту только этой точки.</summary>
    public void Bind(string? locationId)
    {
        _location = locationId;
        if (Runtime is not null || locationId is null) return;
        PosLanConfig? cfg;
        try { cfg = PosLanConfig.Read(Path.Combine(_layout.Root, "lan.json")); }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException)
        {
            _log.Warn("lan", "lan.json не читается", e);
            return;
        }
        if (cfg is null) return;
        try
        {
            Runtime = PosLanNode.Start(cfg, () => _location, () => _sync?.Journal);
            _log.Info("lan", $"сеть касс: слушаем {Runtime.Endpoint}, соседей {cfg.Peers.Count}");
        }
        catch (SocketException e)
        {
            _log.Warn("lan", "сеть касс не поднялась: " + cfg.Listen, e);
        }
    }

    /// <summary>
    /// Лента заказов: из облака (и тогда её получают соседи), а если облако не ответило — у первого соседа, у
    /// которого есть лента этой точки. Нет ни того, ни другого — ошибка облака.
    /// </summary>
    public async Task<string> FetchAggregateAsync(Func<CancellationToken, Task<string>> live, CancellationToken ct)
    {
        try
        {
            var text = await live(ct);
            _lastAggregate = text;
            Runtime?.Publish(text, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), true);
            if (Source.Value is not null) Source.Value = null;
            return text;
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            if (Runtime is not { } node || _location is not { } loc || await node.AskPeersAsync(loc, ct) is not { } got) throw;
            _log.Info("lan", $"лента заказов от соседа {got.Source.Name}");
            Source.Value = got.Source;
            _lastAggregate = got.Text;
            // Дальше по цепочке лента идёт как есть, но без облака: команды такой кассе не передают.
            node.Publish(got.Text, got.Source.AsOfMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), false);
            return got.Text;
        }
    }

    /// <summary>
    /// Журнал кассы изменился. Пока облако недоступно (лента идёт от соседа), неотправленные команды кассы
    /// передаются соседу, который достаёт облако: он отправит их своим журналом с теми же OperationId.
    /// </summary>
    public async Task OnJournalChangedAsync()
    {
        if (Runtime is not { } node || _location is not { } loc || Source.Value is not { CloudReachable: true }
            || _sync?.Journal is not { } journal) return;
        var held = node.BridgeHeld();
        var pending = (await journal.SnapshotAsync()).Where(r => r.State == CommandState.Pending && !held.Contains(r.OperationId)).ToList();
        if (pending.Count == 0) return;
        var taken = await node.HandOverAsync(loc, pending, CancellationToken.None);
        if (taken > 0) _log.Info("lan", $"соседу передано команд: {taken}");
    }

    public async ValueTask DisposeAsync()
    {
        if (Runtime is { } node) await node.DisposeAsync();
        Runtime = null;
    }
}

/// <summary>Настройка сети касс: свой адрес, адреса соседей, имя кассы.</summary>
public sealed record PosLanConfig(IPEndPoint Listen, IReadOnlyList<IPEndPoint> Peers, string Name)
{
    /// <summary>Файл настройки; нет файла или адреса — null.</summary>
    public static PosLanConfig? Read(string path)
    {
        if (!File.Exists(path)) return null;
        var o = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
        if ((string?)o?["listen"] is not { } listen || !IPEndPoint.TryParse(listen, out var ep)) return null;
        var peers = (o["peers"] as JsonArray ?? []).Select(p => (string?)p).OfType<string>()
            .Select(p => IPEndPoint.TryParse(p, out var e) ? e : null).OfType<IPEndPoint>().ToList();
        return new PosLanConfig(ep, peers, (string?)o["name"] ?? Environment.MachineName);
    }
}

/// <summary>Узел кассы: отдаёт соседям свою последнюю ленту точки и спрашивает их ленту.</summary>
public sealed class PosLanNode : IAsyncDisposable
{
    private static readonly TimeSpan PeerTimeout = TimeSpan.FromSeconds(3);
    private readonly PosLanConfig _cfg;
    private readonly Func<string?> _location;
    private readonly Func<CommandJournal?> _journal;
    private readonly HashSet<string> _held = new(StringComparer.Ordinal);
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;
    private volatile JsonObject? _feed;

    private PosLanNode(PosLanConfig cfg, Func<string?> location, Func<CommandJournal?> journal)
    {
        _cfg = cfg;
        _location = location;
        _journal = journal;
        _listener = new TcpListener(cfg.Listen);
        _listener.Start();
        _loop = Task.Run(AcceptLoopAsync);
    }

    public static PosLanNode Start(PosLanConfig cfg, Func<string?> location, Func<CommandJournal?> journal) => new(cfg, location, journal);

    /// <summary>Адрес, на котором узел слушает (с портом, который дала система, если в настройке 0).</summary>
    public IPEndPoint Endpoint => (IPEndPoint)_listener.LocalEndpoint;

    /// <summary>Последняя лента из облака: её получат соседи.</summary>
    public void Publish(string text, long asOfMs, bool cloudReachable) =>
        _feed = new JsonObject { ["location"] = _location(), ["name"] = _cfg.Name, ["asOfMs"] = asOfMs, ["cloud"] = cloudReachable, ["text"] = text };

    /// <summary>Лента точки у соседей по порядку настройки; никто не ответил — null.</summary>
    public async Task<(string Text, LanFeedSource Source)?> AskPeersAsync(string locationId, CancellationToken ct)
    {
        foreach (var peer in _cfg.Peers)
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(PeerTimeout);
                var answer = await AskAsync(peer, new JsonObject { ["op"] = "aggregate", ["location"] = locationId }, timeout.Token);
                if (answer?["text"] is JsonValue text && text.TryGetValue<string>(out var t))
                    return (t, new LanFeedSource((string?)answer["name"], (long?)answer["asOfMs"], (bool?)answer["cloud"] ?? false));
            }
            catch (Exception e) when (e is SocketException or IOException or OperationCanceledException && !ct.IsCancellationRequested)
            {
                // Сосед молчит — спрашиваем следующего.
            }
        }
        return null;
    }

    /// <summary>Команды этой кассы, которые взял сосед: он отправит их в облако сам.</summary>
    public IReadOnlySet<string> BridgeHeld()
    {
        lock (_held) return _held.ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Передаёт неотправленные команды первому соседу, который их взял (он на той же точке и достаёт облако);
    /// ответ — сколько команд взято.
    /// </summary>
    public async Task<int> HandOverAsync(string locationId, IReadOnlyList<CommandRecord> records, CancellationToken ct)
    {
        var request = new JsonObject
        {
            ["op"] = "hold",
            ["location"] = locationId,
            ["from"] = _cfg.Name,
            ["records"] = new JsonArray(records.Select(r => (JsonNode)new JsonObject
            {
                ["operationId"] = r.OperationId, ["route"] = r.Route, ["body"] = r.Body,
            }).ToArray()),
        };
        foreach (var peer in _cfg.Peers)
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(PeerTimeout);
                if ((await AskAsync(peer, request, timeout.Token))?["held"] is not JsonArray held || held.Count == 0) continue;
                lock (_held)
                    foreach (var id in held.Select(h => (string?)h).OfType<string>()) _held.Add(id);
                return held.Count;
            }
            catch (Exception e) when (e is SocketException or IOException or OperationCanceledException && !ct.IsCancellationRequested)
            {
                // Сосед молчит — следующий.
            }
        }
        return 0;
    }

    /// <summary>Команды соседа встают в свой журнал (повтор OperationId не дублирует), если облако доступно.</summary>
    private async Task<JsonObject> HoldAsync(JsonObject request)
    {
        var feed = _feed;
        if ((string?)request["location"] != _location() || feed is null || (bool?)feed["cloud"] != true || _journal() is not { } journal)
            return new JsonObject { ["name"] = _cfg.Name, ["held"] = new JsonArray() };
        var held = new JsonArray();
        foreach (var r in (request["records"] as JsonArray ?? []).OfType<JsonObject>())
        {
            if ((string?)r["operationId"] is not { Length: > 0 } id || (string?)r["route"] is not { } route) continue;
            await journal.AppendAsync(route, (string?)r["body"] ?? "{}", id);
            held.Add(id);
        }
        return new JsonObject { ["name"] = _cfg.Name, ["held"] = held };
    }

    private static async Task<JsonObject?> AskAsync(IPEndPoint peer, JsonObject request, CancellationToken ct)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(peer, ct);
        await using var stream = client.GetStream();
        await stream.WriteAsync(Encoding.UTF8.GetBytes(request.ToJsonString() + "\n"), ct);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var line = await reader.ReadLineAsync(ct);
        return line is null ? null : JsonNode.Parse(line) as JsonObject;
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { return; }
            _ = ServeAsync(client);
        }
    }

    /// <summary>Одна строка запроса — одна строка ответа. Лента отдаётся только своей точки.</summary>
    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                await using var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.UTF8);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                timeout.CancelAfter(PeerTimeout);
                var request = JsonNode.Parse(await reader.ReadLineAsync(timeout.Token) ?? "{}") as JsonObject;
                var feed = _feed;
                JsonObject answer = (string?)request?["op"] == "hold" ? await HoldAsync(request!)
                    : (string?)request?["op"] == "aggregate" && feed is not null
                    && (string?)request["location"] == (string?)feed["location"] && (string?)feed["location"] == _location()
                    ? (JsonObject)feed.DeepClone()
                    : new JsonObject { ["name"] = _cfg.Name };
                await stream.WriteAsync(Encoding.UTF8.GetBytes(answer.ToJsonString() + "\n"), timeout.Token);
            }
            catch (Exception e) when (e is IOException or SocketException or OperationCanceledException or System.Text.Json.JsonException)
            {
                // Оборванный или кривой запрос соседа — без ответа.
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        await _loop;
        _stop.Dispose();
    }
}
