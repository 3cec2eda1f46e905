/*
 * Writes log lines to standard error, which is the logger the shell gets at startup, before the
 * file log exists. It also provides BeginInvoke extension methods that map onto Dispatcher.Post.
 */
using System;
using Avalonia;
using Avalonia.Threading;
using Garvora.Core;
using Garvora.Platform.Linux.Desktop;

namespace Garvora.Pos.App;

internal sealed class StderrLog : Garvora.Core.Support.ICoreLog
{
    public static readonly StderrLog Instance = new();
    public void Write(Garvora.Core.Support.CoreLogLevel level, string category, string message, Exception? error = null)
        => Console.Error.WriteLine($"[{level}] {category}: {message}{(error is null ? "" : " — " + error.Message)}");
}

public static class DispatcherCompat
{
    public static void BeginInvoke(this Dispatcher dispatcher, Action action) =>
        dispatcher.Post(action);

    /// <summary>
    /// The lambda starts the task and drops it, so Post returns without waiting for the task to
    /// complete.
    /// </summary>
    public static void BeginInvoke(this Dispatcher dispatcher, Func<System.Threading.Tasks.Task> action) =>
        dispatcher.Post(() => action());

    public static void BeginInvoke(this Dispatcher dispatcher, DispatcherPriority priority, Action action) =>
        dispatcher.Post(action, priority);

    public static void BeginInvoke(this Dispatcher dispatcher, DispatcherPriority priority, Func<System.Threading.Tasks.Task> action) =>
        dispatcher.Post(() => action(), priority);
}
