using System.Net.Sockets;

namespace Garvora.Auth.Net;

/// <summary>Разбор сбоев HTTP-вызовов облака.</summary>
public static class AuthHttp
{
    /// <summary>
    /// Сбой сети, а не ответ облака: нет соединения (запрос без кода ответа), сокет, обрыв ввода-вывода или тайм-аут.
    /// </summary>
    public static bool IsNetwork(Exception e) => e switch
    {
        HttpRequestException h => h.StatusCode is null,
        SocketException or IOException => true,
        TaskCanceledException t => t.InnerException is TimeoutException,
        _ => e.InnerException is { } inner && IsNetwork(inner),
    };
}
