namespace Garvora.Auth;

/// <summary>Почему облако не впустило.</summary>
public enum AuthError
{
    /// <summary>Адрес облака не задан.</summary>
    NotConfigured,
    /// <summary>Облако недоступно.</summary>
    Network,
    UnknownAccount,
    InvalidCode,
    /// <summary>Вход отозван (refresh-токен больше не действует).</summary>
    Revoked,
    /// <summary>Код устройства истёк.</summary>
    Expired,
}

public sealed class AuthException(AuthError error, string message, Exception? inner = null) : Exception(message, inner)
{
    public AuthError Error { get; } = error;
}
