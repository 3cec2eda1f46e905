using System.Diagnostics;
using Garvora.Core.Resources;
using Garvora.Core.SupportDiag;

namespace Garvora.Pos.App.Ui;

// Bounded decode concurrency for the lazy-loaded category/product photos. A fast scroll
// mounts many photo widgets at once, and decoding them all in parallel pins every core.
// At most `parallel` decodes run at a time; the rest wait their turn in FIFO order. This
// gates DECODES only - the path lookup before it is not queued.
//
// `parallel` is the knob: the value the caller passes, otherwise the default
// Environment.ProcessorCount / 2 clamped to [1, 3]. `_cap` is mutable: SetParallel changes
// it later and hands freed slots to waiters at once.
//
// `estimate` + `ledger` add the BYTE budget: a slot counts JOBS but a decoded bitmap
// costs its full surface. Before a job decodes it reserves estimate(path) bytes with the
// ledger; a denied reservation makes the job report absence. With RequiredOnly set, jobs
// that are not required are skipped before any reservation is made.
internal sealed class PhotoDecodeQueue<T> where T : class
{
    private readonly Func<string, Task<string?>> _path;
    private readonly Func<string, T?> _decode;
    private readonly Func<string, long>? _estimate;
    private readonly DecodedBudgetLedger? _ledger;
    private readonly object _gate = new();
    private readonly Queue<TaskCompletionSource> _slotWaiters = new();
    private int _cap;
    private int _held;
    private volatile bool _requiredOnly;
    private int _running;
    private int _waiting;
    private int _budgetSkipped;

    public static int DefaultParallel => Math.Clamp(Environment.ProcessorCount / 2, 1, 3);

    public PhotoDecodeQueue(Func<string, Task<string?>> path, Func<string, T?> decode, int? parallel = null,
        Func<string, long>? estimate = null, DecodedBudgetLedger? ledger = null)
    {
        _path = path;
        _decode = decode;
        _estimate = estimate;
        _ledger = ledger;
        // A cap below 1 would leave every job waiting forever.
        _cap = Math.Max(1, parallel ?? DefaultParallel);
        // The gauges hold only a weak reference, so registering them does not keep the queue
        // alive; once it is collected they report null.
        var self = new WeakReference<PhotoDecodeQueue<T>>(this);
        DiagJournal.Gauge("photo.running", () => self.TryGetTarget(out var q) ? q.Running : null);
        DiagJournal.Gauge("photo.queue", () => self.TryGetTarget(out var q) ? q.Waiting : null);
        DiagJournal.Gauge("photo.parallel", () => self.TryGetTarget(out var q) ? q.Parallel : null);
    }

    public int Running => Volatile.Read(ref _running);
    public int Waiting => Volatile.Read(ref _waiting);
    public int Parallel => Volatile.Read(ref _cap);
    public int Held { get { lock (_gate) return _held; } }
    public int BudgetSkipped => Volatile.Read(ref _budgetSkipped);
    public bool RequiredOnly { get => _requiredOnly; set => _requiredOnly = value; }

    /// <summary>
    /// Lowering the cap never interrupts running decodes, so _held can stay above _cap until they
    /// release. Raising it admits waiters at once, and their tasks are completed outside the lock.
    /// </summary>
    public void SetParallel(int parallel)
    {
        List<TaskCompletionSource>? admit = null;
        lock (_gate)
        {
            _cap = Math.Max(1, parallel);
            while (_held < _cap && _slotWaiters.Count > 0)
            {
                _held++;
                (admit ??= []).Add(_slotWaiters.Dequeue());
            }
        }
        if (admit != null)
            foreach (var w in admit) w.TrySetResult();
    }

    // Queue a photo decode BEHIND every other photo's, FIFO. `wanted` says whether the
    // consumer still wants it - re-checked both before the job queues and after the slot
    // is granted (cheapest point to bail). The decode itself runs on a background thread.
    // A caller that only wants the value gives the reservation back right away.
    public Task<T?> DecodeAsync(string url, Func<bool>? wanted = null) =>
        Task.Run(async () =>
        {
            var decoded = await RunAsync(url, wanted, null).ConfigureAwait(false);
            var reservation = decoded?.Reservation;
            // The reservation is given back immediately, so the returned value is no longer
            // counted against the budget.
            if (reservation != null) _ledger?.Cancel(reservation);
            return decoded == null ? default : decoded.Value;
        });

    public Task<PhotoDecoded<T>?> DecodeReservedAsync(string url, Func<bool>? wanted, Func<bool>? required) => Task.Run(() => RunAsync(url, wanted, required));

    // A free slot is taken at once; otherwise the caller waits in FIFO order until
    // ReleaseSlot or SetParallel hands it one directly.
    private Task AcquireAsync()
    {
        lock (_gate)
        {
            if (_held < _cap)
            {
                _held++;
                return Task.CompletedTask;
            }
            var waiter = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _slotWaiters.Enqueue(waiter);
            return waiter.Task;
        }
    }

    private void ReleaseSlot()
    {
        TaskCompletionSource? admit = null;
        lock (_gate)
        {
            // A freed slot goes straight to the oldest waiter, and _held is taken again on its
            // behalf, so a newcomer in AcquireAsync cannot jump the FIFO line.
            _held--;
            if (_held < _cap && _slotWaiters.Count > 0)
            {
                _held++;
                admit = _slotWaiters.Dequeue();
            }
        }
        admit?.TrySetResult();
    }

    private async Task<PhotoDecoded<T>?> RunAsync(string url, Func<bool>? wanted, Func<bool>? required)
    {
        if (wanted?.Invoke() == false) return null;
        var path = await _path(url).ConfigureAwait(false);
        if (path == null) return null;

        // Waiting counts only the time spent queued for a slot, not the path lookup.
        Interlocked.Increment(ref _waiting);
        try { await AcquireAsync().ConfigureAwait(false); }
        finally { Interlocked.Decrement(ref _waiting); }

        Interlocked.Increment(ref _running);
        DecodeReservation? reservation = null;
        try
        {
            if (wanted?.Invoke() == false) return null;
            // Grant BEFORE reading a byte.
            var isRequired = required?.Invoke() != false;
            if (!isRequired && _requiredOnly)
            {
                Interlocked.Increment(ref _budgetSkipped);
                return null;
            }
            if (_ledger is { } ledger)
            {
                // Without an estimator the reservation asks for 0 bytes.
                reservation = ledger.TryReserve(_estimate?.Invoke(path) ?? 0L, isRequired);
                if (reservation == null)
                {
                    Interlocked.Increment(ref _budgetSkipped);
                    return null;
                }
            }
            var sw = Stopwatch.GetTimestamp();
            var value = _decode(path);
            DiagJournal.Op("photo.decode", Stopwatch.GetElapsedTime(sw).TotalMilliseconds);
            if (value == null) return null;
            var handed = new PhotoDecoded<T>(value, reservation);
            // Ownership of the reservation passes to the caller, and clearing it keeps the finally
            // from cancelling it.
            reservation = null;
            return handed;
        }
        finally
        {
            // Every exit after the slot is granted gives back the reservation and the slot,
            // including a null decode or a thrown exception.
            if (reservation != null) _ledger!.Cancel(reservation);
            Interlocked.Decrement(ref _running);
            ReleaseSlot();
        }
    }
}
