namespace Garvora.Core.Net;

/// <summary>Состояние живой ленты облака: подключается, открыта, закрыта.</summary>
public enum WsState
{
    Connecting,
    Open,
    Closed,
}
