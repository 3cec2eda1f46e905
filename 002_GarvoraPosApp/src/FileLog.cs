namespace Garvora.Pos.App;

using System;
using System.IO;
using System.Threading;
using Garvora.Core.Support;

/// <summary>нет диска — запись теряется, но касса не падает из-за журнала.</summary>
public sealed class FileLog(string path) : ICoreLog
{
    /// <summary>
    /// Serializes appends from several threads so lines do not interleave.
    /// </summary>
    private readonly Lock _lock = new();

    public void Write(CoreLogLevel level, string category, string message, Exception? error = null)
    {
        // Only the exception type and message are written, without the stack trace.
        var line = $"{DateTimeOffset.Now:O} {level} [{category}] {message}{(error is null ? "" : " — " + error.GetType().Name + ": " + error.Message)}{Environment.NewLine}";
        using (_lock.EnterScope())
        {
            try { File.AppendAllText(path, line); }
            catch (IOException) { /* нет места на диске — журнал сам не должен валить кассу */ }
        }
    }
}
