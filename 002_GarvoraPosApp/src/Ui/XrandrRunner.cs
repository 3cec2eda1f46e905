using System.Diagnostics;

namespace Garvora.Pos.App.Ui;

// Runs xrandr. Concurrent queries share one in-flight process instead of each
// starting their own; other commands each start a process of their own. Every
// run is bounded by a time budget and cancelled when the runner is cancelled
// or disposed.
internal sealed class XrandrRunner : IDisposable
{
    public static readonly TimeSpan Budget = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Size of the stderr read buffer, in chars. Nothing read into it is kept.
    /// </summary>
    private const int StderrKeep = 4096;

    private readonly string _file;
    private readonly TimeSpan _budget;

    private readonly object _gate = new();
    private Task<string?>? _query;
    /// <summary>
    /// Replaced by CancelPending. Runs that started earlier keep the old, cancelled token.
    /// </summary>
    private CancellationTokenSource _life = new();
    private bool _disposed;

    // Starts attempted.
    private int _started;
    private int _lastPid;

    public XrandrRunner(string file = "xrandr", TimeSpan? budget = null)
    {
        _file = file;
        _budget = budget ?? Budget;
    }

    /// <summary>
    /// Counts only processes that actually started. A null or throwing Process.Start is not
    /// counted.
    /// </summary>
    public int Started => Volatile.Read(ref _started);

    // 0 until something has been started.
    public int LastPid => Volatile.Read(ref _lastPid);

    public Task<string?> QueryAsync()
    {
        CancellationToken token;
        lock (_gate)
        {
            // After Dispose, callers get a completed null and no process is started.
            if (_disposed)
                return Task.FromResult<string?>(null);

            // The join: a query still in flight is shared.
            if (_query is { IsCompleted: false } inFlight)
                return inFlight;

            // The token is taken under the lock, so a concurrent CancelPending cannot swap it
            // between the check and the start.
            token = _life.Token;
            // A finished query is never reused. The next call after completion starts a new
            // process.
            return _query = Task.Run(() => RunCoreAsync(["--query"], token));
        }
    }

    /// <summary>
    /// Never joined. Two identical argument lists start two processes.
    /// </summary>
    public Task<string?> RunAsync(IReadOnlyList<string> args)
    {
        CancellationToken token;
        lock (_gate)
        {
            if (_disposed)
                return Task.FromResult<string?>(null);

            token = _life.Token;
        }

        return Task.Run(() => RunCoreAsync(args, token));
    }

    // Kills whatever is running and forgets the shared read, without retiring the
    // runner, so the next caller starts a fresh answer.
    public void CancelPending()
    {
        CancellationTokenSource retiring;
        lock (_gate)
        {
            if (_disposed)
                return;

            retiring = _life;
            _life = new CancellationTokenSource();
            // Callers already holding the old query task still get its result, which is null once
            // its token is cancelled.
            _query = null;
        }

        // Cancelled outside the lock, so cancellation callbacks never run while _gate is held.
        retiring.Cancel();
    }

    private async Task<string?> RunCoreAsync(IReadOnlyList<string> args, CancellationToken life)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(life);
        // The budget covers start, exit and both reads. Expiry surfaces as
        // OperationCanceledException and yields null.
        cts.CancelAfter(_budget);

        Process? p = null;
        try
        {
            var info = new ProcessStartInfo(_file)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = false,
                UseShellExecute = false,
            };

            foreach (var a in args)
                info.ArgumentList.Add(a);

            p = Process.Start(info);
            if (p == null)
                return null;

            Interlocked.Increment(ref _started);
            Volatile.Write(ref _lastPid, p.Id);

            // The stdout pipe must be drained: a child blocked on a full pipe buffer
            // never exits, so WaitForExitAsync alone can deadlock on larger output.
            Task<string> stdout = p.StandardOutput.ReadToEndAsync(cts.Token);
            Task stderr = DrainAsync(p.StandardError, cts.Token);

            await p.WaitForExitAsync(cts.Token).ConfigureAwait(false);
            // Each read is bounded by the same token, so a pipe held open by the child cannot
            // outlast the budget.
            string output = await stdout.WaitAsync(cts.Token).ConfigureAwait(false);
            await stderr.WaitAsync(cts.Token).ConfigureAwait(false);
            // A non-zero exit discards stdout even when it was read in full.
            return p.ExitCode == 0 ? output : null;
        }
        catch (OperationCanceledException)
        {
            // Timeout, CancelPending and Dispose all end as null, indistinguishable from a failed
            // command.
            return null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                                     or InvalidOperationException
                                     or IOException)
        {
            // xrandr absent, or the process would not start.
            return null;
        }
        finally
        {
            if (p != null)
            {
                // Runs on every path. After a normal exit, HasExited makes Kill return at once.
                Kill(p);
                p.Dispose();
            }
        }
    }

    // Kills the still-running process and reaps it, so nothing is left behind
    // when cancellation lands before WaitForExitAsync returns.
    private static void Kill(Process p)
    {
        try
        {
            if (p.HasExited)
                return;

            p.Kill(entireProcessTree: false);
            // Waits at most 200 ms to reap, and does not throw if the process is still alive.
            p.WaitForExit(200);
        }
        catch (Exception ex) when (ex is InvalidOperationException
                                     or System.ComponentModel.Win32Exception
                                     or NotSupportedException)
        {
            // Already gone, or never started.
        }
    }

    // Read and discarded. Stderr is never parsed and never fails the command -
    // the exit code is the only success signal.
    private static async Task DrainAsync(StreamReader reader, CancellationToken ct)
    {
        var buf = new char[StderrKeep];
        // ReadAsync returns 0 only at end of stream, which ends the loop.
        while (await reader.ReadAsync(buf, ct).ConfigureAwait(false) > 0)
        {
        }
    }

    public void Dispose()
    {
        CancellationTokenSource retiring;
        lock (_gate)
        {
            if (_disposed)
                return;

            // _life is not replaced here, so every later call stops at the _disposed check.
            _disposed = true;
            retiring = _life;
            _query = null;
        }

        retiring.Cancel();
    }
}
