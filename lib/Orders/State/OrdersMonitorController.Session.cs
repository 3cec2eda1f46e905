/*
 * Connects the cash-desk order monitor to the cloud. WebSocketLiveFeed turns socket text into JSON
 * object frames and re-raises state changes. OrdersMonitorPosHost hands the order controller the
 * monitor's orders API, passing every member straight through. The session constructor ties
 * together the repository change events, action writes, live-feed frames and feed state. Any of
 * these can start a refresh or a menu-name reload without awaiting it. Owner-file reads turn HTTP
 * status codes into typed exceptions.
 */
using System.Net;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Core.Net;
using Garvora.Core.Network;
using Garvora.Core.Support;
using Garvora.Orders.Data;
using Garvora.Pos.Controller;
using Garvora.Pos.Hall;
using Garvora.Pos.Host;
using Garvora.Sync;

namespace Garvora.Orders.State;

/// <summary>Что показывает монитор заказов кассы: историю, оповещения, фильтр точек, отмену по одной позиции.</summary>
public sealed record OrdersMonitorOptions(bool History, bool Alerts, bool LocationFilter, bool CancelOne);

/// <summary>Живая лента заказов облака поверх соединения WebSocket: кадры JSON в обе стороны.</summary>
public sealed class WebSocketLiveFeed
{
    private readonly GarvoraWebSocketClient _ws;

    public WebSocketLiveFeed(GarvoraWebSocketClient ws)
    {
        _ws = ws;
        // State changes are re-raised through this class's own event, so subscribers never attach
        // to the socket client directly.
        ws.StateChanged += s => StateChanged?.Invoke(s);
        ws.Message += text =>
        {
            JsonObject? frame;
            // Text that is not valid JSON is dropped. Valid JSON that is not an object, such as an
            // array or a number, becomes null through the cast and is dropped too.
            try { frame = JsonNode.Parse(text) as JsonObject; }
            catch (System.Text.Json.JsonException) { return; }
            if (frame is not null) Frame?.Invoke(frame);
        };
    }

    public WsState State => _ws.State;
    public event Action<WsState>? StateChanged;
    public event Action<JsonObject>? Frame;

    public void Start() => _ws.Start();

    /// <summary>Отправляет кадр другим устройствам; ленты нет — false.</summary>
    public async Task<bool> SendAsync(JsonObject frame, CancellationToken ct)
    {
        // The state check skips sending when the socket is not open. The socket can still close
        // mid-send; the filter turns those two exception types into false, and any other
        // exception, cancellation included, reaches the caller.
        if (_ws.State != WsState.Open) return false;
        try
        {
            await _ws.SendTextAsync(frame.ToJsonString(), ct);
            return true;
        }
        catch (Exception e) when (e is InvalidOperationException or System.Net.WebSockets.WebSocketException)
        {
            return false;
        }
    }

    public ValueTask DisposeAsync() => _ws.DisposeAsync();
}

/// <summary>Заказы монитора как их видит контроллер заказа (отправка, кухня — через API заказов монитора).</summary>
public sealed class OrdersMonitorPosHost : IOrdersPosHost
{
    private readonly OrdersApi _api;

    /// <summary>
    /// The monitor's API is captured once, so this host always talks to the same OrdersApi
    /// instance.
    /// </summary>
    public OrdersMonitorPosHost(OrdersMonitorController monitor) => _api = monitor.Api;

    public IReadOnlyList<LocationInfo> Locations => _api.Locations;
    public IReadOnlyList<OrderSummary> Orders => _api.Orders;

    public event Action? Changed
    {
        // Handlers are attached to the API's own event, so removing the same delegate later
        // detaches it there.
        add => _api.Changed += value;
        remove => _api.Changed -= value;
    }

    public Task<OrderSummary> SubmitAsync(OrderTicket ticket, CancellationToken ct) => _api.SubmitAsync(ticket, ct);
    public Task<OrderSummary> KitchenAsync(string locationId, string orderId, JsonObject command, CancellationToken ct) =>
        _api.KitchenAsync(locationId, orderId, command, ct);
    public Task<IReadOnlyList<Pos.OrderKitchen.KitchenMsg>> KitchenMessagesAsync(string locationId, string orderId, CancellationToken ct) =>
        _api.KitchenMessagesAsync(locationId, orderId, ct);
    public Task<IReadOnlyList<Garvora.Orders.Taking.TicketLine>> LinesAsync(OrderSummary order, CancellationToken ct) => _api.LinesAsync(order, ct);
    public Task RecordRiskAsync(JsonObject entry, CancellationToken ct) => _api.RecordRiskAsync(entry, ct);
    public Task<Pos.OrderKitchen.KitchenMsg> SendKitchenMessageAsync(string locationId, string orderId, string text, CancellationToken ct) =>
        _api.SendKitchenMessageAsync(locationId, orderId, text, ct);
}

public sealed partial class OrdersMonitorController
{
    private readonly MenuNamesRepository? _menuNames;
    private readonly Func<bool, CancellationToken, Task<bool>>? _writerTrust;
    private readonly ICoreLog? _log;

    /// <summary>
    /// Монитор сеанса кассы: заказы — из списка заказов аккаунта (<paramref name="orders"/>), точки — те, что видит
    /// сотрудник, названия меню — для заказов с одними id, правки заказов — в бакете, живая лента облака (если есть и
    /// включена) перечитывает список при каждом изменении заказа.
    /// </summary>
    public OrdersMonitorController(OrdersRepository orders, LocationsRepository locations, MenuNamesRepository menuNames,
        OrderActionsRepository actions, Logic.OrdersText strings, OrdersMonitorOptions options, WebSocketLiveFeed? liveFeed,
        Func<bool, CancellationToken, Task<bool>> writerTrust, Func<bool> feedEnabled, ICoreLog log)
        : this(orders, new BillMovesApi(orders.Sessions, orders.Http, orders.RefreshAsync), strings)
    {
        // The same orders object serves as the OrdersApi of the main constructor and as the
        // repository kept here. The bill-moves API is built from its sessions, HTTP client and
        // refresh.
        OrdersRepository = orders;
        Actions = actions;
        Options = options;
        LiveFeed = liveFeed;
        _menuNames = menuNames;
        _writerTrust = writerTrust;
        _log = log;
        orders.LocationsOf = locations.FetchAsync;
        // Every repository change starts a menu-name load without awaiting it. LoadMenuNamesAsync
        // returns early when the set of locations is unchanged.
        orders.Changed += () => _ = LoadMenuNamesAsync();
        // Any written action, whatever its key, re-reads the whole list.
        actions.Written += key => _ = RefreshAsync();
        ReadAsync = (folder, ct) => ReadOwnerFileAsync(orders, folder, ct);
        if (liveFeed is not null)
        {
            liveFeed.StateChanged += SetFeedState;
            liveFeed.Frame += OnFrame;
            // Handlers are attached even when the feed is disabled, so starting it later through
            // LiveFeed still reports into this monitor.
            if (feedEnabled()) liveFeed.Start();
        }
    }

    internal OrdersApi Api => _orders;

    /// <summary>Действия над счетами (перенос строк, пересадка) — ими же пользуется контроллер заказа.</summary>
    public BillMovesApi Moves => _actions;

    /// <summary>Список заказов аккаунта; null — монитор без него (список по API заказов).</summary>
    public OrdersRepository? OrdersRepository { get; }
    public OrderActionsRepository? Actions { get; }
    public OrdersMonitorOptions? Options { get; }
    public WebSocketLiveFeed? LiveFeed { get; }

    /// <summary>Файл владельца по имени (users/{владелец}/{имя}.json); null — файла нет или читать не из чего.</summary>
    public Func<string, CancellationToken, Task<string?>>? ReadAsync { get; }

    private void OnFrame(JsonObject frame)
    {
        var type = (string?)frame["type"];
        var key = (string?)frame["key"] ?? "";
        // && binds tighter than ||. A frame {"type":"object","key":"orders/a/1.json"} refreshes,
        // and so does any frame carrying an "order" object. A frame
        // {"type":"object","key":"menus/a.json"} is ignored.
        if (frame["order"] is JsonObject || type == "object" && (key.StartsWith("orders/", StringComparison.Ordinal) || key.EndsWith("/locations.json", StringComparison.Ordinal)))
        {
            _ = RefreshAsync();
        }
    }

    /// <summary>
    /// The location ids joined with "|" for the last load started or finished, for example "a|b".
    /// </summary>
    private string? _namesFor;

    /// <summary>Названия меню перечитываются, когда сменился набор точек.</summary>
    private async Task LoadMenuNamesAsync()
    {
        var ids = _orders.Locations.Select(l => l.Id).ToList();
        var key = string.Join("|", ids);
        if (_menuNames is null || key == _namesFor) return;
        // The key is set before the await, so a second call for the same set returns early. A
        // failure resets it so the next change retries.
        _namesFor = key;
        try
        {
            var names = await _menuNames.LoadAsync(ids, CancellationToken.None);
            // Only MenuNames is replaced on the current record, and the list is published again.
            Orders = Orders with { MenuNames = names };
            OrdersChanged?.Invoke(Orders);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or InvalidOperationException or System.Text.Json.JsonException)
        {
            _namesFor = null;
            _log?.Warn("orders", "названия меню для заказов", e);
        }
    }

    /// <summary>Перед записью: может ли касса писать от имени входа (при отказе — с подъёмом входа заново).</summary>
    public async Task<bool> CanWriteAsync(CancellationToken ct) =>
        _writerTrust is null || await _writerTrust(false, ct) || await _writerTrust(true, ct);

    private static async Task<string?> ReadOwnerFileAsync(OrdersRepository orders, string name, CancellationToken ct)
    {
        // With no owner, nothing is requested and a login is demanded.
        var owner = await orders.Sessions.CurrentOwnerIdAsync(ct) ?? throw new AuthenticationRequiredException("нет входа");
        try
        {
            // For example, name "table-waiters" reads users/{owner}/table-waiters.json from the
            // brand's data bucket.
            return await orders.Sessions.Storage().DownloadTextAsync(orders.Sessions.Brand.DataBucket, $"users/{owner}/{name}.json", ct);
        }
        catch (HttpRequestException e) when (e.StatusCode is HttpStatusCode.NotFound)
        {
            // A missing file is an ordinary result (null), not an error.
            return null;
        }
        catch (HttpRequestException e) when (e.StatusCode is HttpStatusCode.Unauthorized)
        {
            throw new AuthenticationRequiredException(e.Message, e);
        }
        catch (HttpRequestException e) when (e.StatusCode is HttpStatusCode.Forbidden)
        {
            throw new AccessDeniedException(e.Message, e);
        }
        catch (HttpRequestException e) when (e.StatusCode is null or >= HttpStatusCode.InternalServerError)
        {
            // No status code, meaning no response was received, or any 5xx is treated as
            // transient. Other statuses, such as 400, reach the caller as HttpRequestException.
            throw new TransientException(e.Message, e);
        }
    }
}
