namespace Garvora.Core.Net;

/// <summary>Открывает соединения WebSocket; приложение задаёт свои заголовки.</summary>
public interface IWsTransport
{
    /// <summary>Только подключённое соединение; сбой — исключение.</summary>
    Task<IWsConnection> ConnectAsync(Uri uri, CancellationToken ct);
}

/// <summary>Открытое соединение WebSocket с текстовыми сообщениями.</summary>
public interface IWsConnection : IAsyncDisposable
{
    /// <summary>Код закрытия от сервера; null — не закрыто.</summary>
    int? CloseCode { get; }

    Task SendTextAsync(string text, CancellationToken ct);

    /// <summary>Следующее сообщение целиком; null — соединение закрыто.</summary>
    Task<string?> ReceiveTextAsync(CancellationToken ct);
}
