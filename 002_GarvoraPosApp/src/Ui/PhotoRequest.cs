using Avalonia;
using Avalonia.Controls;

namespace Garvora.Pos.App.Ui;

// Shared lifecycle for a queue-backed photo decode: one task per photo, shared by every
// widget that shows it. Watch counts the widgets attached to the visual tree; when none
// are left, the queue's `wanted` check fails, the request is marked skipped, and a later
// attach starts a fresh decode (NeedsStart).
internal sealed class PhotoRequest<T> where T : class
{
    private int _waiters;
    // Set when the decode was given up because nobody was watching; a completed,
    // skipped task is restarted on the next attach.
    private volatile bool _skipped;

    public Task<T?>? Task { get; private set; }
    public Task<PhotoDecoded<T>?>? Decoded { get; private set; }
    public int Waiters => Volatile.Read(ref _waiters);
    public bool Skipped => _skipped;
    public bool NeedsStart => Task == null || (Task.IsCompleted && _skipped);

    public Task<T?> Start(PhotoDecodeQueue<T> queue, string url)
    {
        // Cleared before queueing so a flag from the previous run cannot make NeedsStart true for
        // the new task.
        _skipped = false;
        var decoded = queue.DecodeReservedAsync(url, Wanted, null);
        Decoded = decoded;
        // Projects only the value, and the reservation stays on Decoded for whoever holds it. A
        // faulted decode faults this task too.
        var task = decoded.ContinueWith(static t => t.Result?.Value,
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        Task = task;
        return task;
    }

    public void MarkSkipped() => _skipped = true;

    // Still wanted while at least one watcher is attached; otherwise the decode is
    // given up and the request is marked skipped.
    private bool Wanted()
    {
        if (Volatile.Read(ref _waiters) > 0)
            return true;
        _skipped = true;
        return false;
    }

    // Counts `frame` as a waiter while it is attached to the visual tree. Returns whether
    // it still counts, and an action that stops watching it.
    public (Func<bool>, Action) Watch(Control frame)
    {
        // `counted` makes repeated attach and detach events idempotent, so one frame adds at most
        // one waiter.
        var counted = true;
        Interlocked.Increment(ref _waiters);
        frame.DetachedFromVisualTree += OnDetached;
        frame.AttachedToVisualTree += OnAttached;
        return (() => counted, Unwatch);

        void OnDetached(object? s, VisualTreeAttachmentEventArgs e)
        {
            if (!counted) return;
            counted = false;
            Interlocked.Decrement(ref _waiters);
        }

        void OnAttached(object? s, VisualTreeAttachmentEventArgs e)
        {
            if (counted) return;
            counted = true;
            Interlocked.Increment(ref _waiters);
        }

        void Unwatch()
        {
            frame.DetachedFromVisualTree -= OnDetached;
            frame.AttachedToVisualTree -= OnAttached;
            // Only a frame that is still counted is subtracted, so unwatching after a detach does
            // not decrement twice.
            if (!counted) return;
            counted = false;
            Interlocked.Decrement(ref _waiters);
        }
    }
}
