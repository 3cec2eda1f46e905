namespace Garvora.Core.Support;

/// <summary>Вид ошибки ядра, по которому вызывающий решает, что показать.</summary>
public enum CoreErrorKind
{
    Unknown,
    NotFound,
}

/// <summary>Ошибка ядра с её видом.</summary>
public class GarvoraCoreException(CoreErrorKind kind, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public CoreErrorKind Kind { get; } = kind;
}
