using Garvora.Core.Support;

namespace Garvora.Tests;

/// <summary>Журнал теста: строки в памяти.</summary>
internal sealed class NullLog : ICoreLog
{
    public static readonly NullLog Instance = new();
    public readonly List<string> Lines = new();

    public void Write(CoreLogLevel level, string category, string message, Exception? error = null)
    {
        lock (Lines) Lines.Add($"{level} [{category}] {message}");
    }
}
