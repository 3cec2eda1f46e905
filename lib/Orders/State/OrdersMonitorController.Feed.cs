using Garvora.Core.Net;

namespace Garvora.Orders.State;

public sealed partial class OrdersMonitorController
{
    /// <summary>Связь монитора с облаком: открыта, пока список заказов обновляется, закрыта после сбоя.</summary>
    public WsState FeedState { get; private set; } = WsState.Connecting;

    /// <summary>Связь с облаком открылась или пропала (сообщается только смена).</summary>
    public event Action<WsState>? FeedStateChanged;

    private void SetFeedState(WsState state)
    {
        if (FeedState == state) return;
        FeedState = state;
        FeedStateChanged?.Invoke(state);
    }
}
