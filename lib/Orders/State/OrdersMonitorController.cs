using System.Net;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Pos.Hall;
using Garvora.Pos.Host;

namespace Garvora.Orders.State;

/// <summary>
/// Монитор заказов кассы: список заказов точек (<see cref="Orders"/>), его обновление и действия над заказом в
/// облаке — принять и отклонить онлайн-заказ, пересадить счёт за другой стол, снять вызов официанта. Каждое
/// изменение списка сообщается <see cref="OrdersChanged"/>; ошибка действия — сообщением в <see cref="Detail"/>.
/// </summary>
public sealed partial class OrdersMonitorController : IAsyncDisposable
{
    private readonly OrdersApi _orders;
    private readonly BillMovesApi _actions;
    private bool _started;

    public OrdersMonitorController(OrdersApi orders, BillMovesApi actions, Logic.OrdersText strings)
    {
        _orders = orders;
        _actions = actions;
        Strings = strings;
    }

    /// <summary>Тексты статусов и причин вызова.</summary>
    public Logic.OrdersText Strings { get; }

    public OrdersUi Orders { get; private set; } = new();
    public DetailUi Detail { get; private set; } = new(null);
    public event Action<OrdersUi>? OrdersChanged;
    /// <summary>Сообщение действия над заказом появилось или снято.</summary>
    public event Action<DetailUi>? DetailChanged;

    /// <summary>Сотрудник кассы (решения и отмены пишутся от его имени).</summary>
    public CancelledBy? ActingStaff { get; set; }
    public string? MySub { get; private set; }

    public void SetMySub(string sub) => MySub = sub;

    /// <summary>Папка заказов точки в бакете заказов.</summary>
    public string OrderFolder(string locationId) => "orders/" + locationId;

    public async Task StartAsync(string locale)
    {
        if (!_started)
        {
            _started = true;
            _orders.Changed += Publish;
        }
        await RefreshAsync();
    }

    private void Publish()
    {
        Orders = Orders with { Orders = _orders.Orders, Locations = _orders.Locations, Error = null, Loading = false };
        OrdersChanged?.Invoke(Orders);
    }

    public async Task RefreshAsync()
    {
        Orders = Orders with { Loading = true };
        try
        {
            await _orders.RefreshAsync(CancellationToken.None);
            SetFeedState(Garvora.Core.Net.WsState.Open);
            if (!_started) Publish();
        }
        catch (Exception e) when (e is HttpRequestException or InvalidOperationException or TaskCanceledException)
        {
            Orders = Orders with { Loading = false, Error = e.Message };
            SetFeedState(Garvora.Core.Net.WsState.Closed);
            OrdersChanged?.Invoke(Orders);
        }
    }

    public Task AcceptOrderAsync(OrderSummary order) =>
        ActAsync(order, "status", new JsonObject { ["status"] = "accepted", ["by"] = ActingStaff?.Sub });

    /// <summary>Отклонение онлайн-заказа с причиной (null — без причины).</summary>
    public Task RejectOrderAsync(OrderSummary order, string? reason) =>
        ActAsync(order, "status", new JsonObject { ["status"] = "rejected", ["reason"] = reason, ["by"] = ActingStaff?.Sub });

    public Task DismissWaiterCallAsync(OrderSummary order) => ActAsync(order, "waiter-call", new JsonObject());

    /// <summary>
    /// Пересаживает счёт за стол <paramref name="tableId"/>. Успех — с текстом <paramref name="done"/>; облако не
    /// ответило — <paramref name="unconfirmed"/> (пересадка могла пройти); отказ облака — его причина.
    /// </summary>
    public async Task<OrderActionResult> TransferOrderToTableAsync(OrderSummary order, string tableId, string tableName,
        string unconfirmed, string done)
    {
        var error = await ActAsync(order, "transfer", new JsonObject { ["tableCode"] = tableId, ["tableName"] = tableName },
            unconfirmed, flash: false);
        return new OrderActionResult(error is null, error);
    }

    /// <summary>Отмечает в заказе, что по нему напечатан пречек (время ISO UTC).</summary>
    public async Task<OrderActionResult> MarkPrecheckPrintedAsync(OrderSummary order, string at)
    {
        var error = await ActAsync(order, "precheck", new JsonObject { ["at"] = at }, flash: false);
        return new OrderActionResult(error is null, error);
    }

    private async Task<string?> ActAsync(OrderSummary order, string action, JsonObject body, string? unconfirmed = null, bool flash = true)
    {
        string? error;
        try
        {
            await _actions.ActAsync(order, action, body, CancellationToken.None);
            return null;
        }
        catch (HttpRequestException e) when (e.StatusCode is HttpStatusCode.Conflict)
        {
            error = "заказ уже изменён";
        }
        catch (HttpRequestException e) when (e.StatusCode is null)
        {
            error = unconfirmed ?? e.Message;
        }
        catch (HttpRequestException e)
        {
            error = e.Message;
        }
        if (flash) SetDetail(new DetailUi(error));
        return error;
    }

    public void ClearFlash() => SetDetail(new DetailUi(null));

    private void SetDetail(DetailUi detail)
    {
        Detail = detail;
        DetailChanged?.Invoke(detail);
    }

    public async ValueTask DisposeAsync()
    {
        if (_started) _orders.Changed -= Publish;
        if (LiveFeed is { } feed) await feed.DisposeAsync();
    }
}
