namespace Garvora.Core.Network;

/// <summary>Файлы владельца в бакете данных, которые читаются по имени.</summary>
public static class StoreFiles
{
    /// <summary>Состояние табло очереди владельца (users/{владелец}/order-state.json): {"orderReady": {...}}.</summary>
    public const string OrderStateFolder = "order-state";
}

/// <summary>Облако требует входа заново (401).</summary>
public sealed class AuthenticationRequiredException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>Облако отказало входу в доступе (403).</summary>
public sealed class AccessDeniedException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>Облако не ответило или ответило сбоем (сеть, 5xx): можно повторить позже.</summary>
public sealed class TransientException(string message, Exception? inner = null) : Exception(message, inner);
