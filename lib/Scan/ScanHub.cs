using System.Text.RegularExpressions;

namespace Garvora.Scan;

/// <summary>
/// The device's scanner: every attached source feeds it, and each scan goes to whoever claimed the
/// scanner last. Disposing a claim hands the scanner back to the claim before it.
/// </summary>
public sealed class ScanHub
{
    // Track 1 "%B<PAN>^NAME^…?" or track 2 ";<PAN>=…?".
    private static readonly Regex Track = new(@"^(?:%B(\d{8,19})\^|;(\d{8,19})=)", RegexOptions.CultureInvariant);

    private readonly object _gate = new();
    private readonly List<Action<ScanEvent>> _claims = [];
    private readonly int _repeatMs;
    private readonly Func<long> _clock;
    private string? _lastRaw;
    private long _lastMs;

    /// <param name="repeatMs">The same code again within this many ms is one symbol read twice and
    /// is dropped; 0 keeps every read.</param>
    /// <param name="deviceId">Stamped on the scans of sources attached here.</param>
    /// <param name="clock">Milliseconds clock for <paramref name="repeatMs"/>; wall clock by default.</param>
    public ScanHub(int repeatMs, string? deviceId, Func<long>? clock = null)
    {
        _repeatMs = repeatMs;
        DeviceId = deviceId;
        _clock = clock ?? ScanEvent.NowMs;
    }

    /// <summary>The device id a source takes when it is attached.</summary>
    public string? DeviceId { get; set; }

    /// <summary>Starts <paramref name="source"/> with this hub as its sink.</summary>
    public void Attach(IScanSource source) => source.Start(Publish);

    /// <summary>
    /// Takes the scanner: scans go to <paramref name="onScan"/> until the claim is disposed or a
    /// later claim takes it over. Scans may arrive on any thread.
    /// </summary>
    public IDisposable Claim(Action<ScanEvent> onScan)
    {
        ArgumentNullException.ThrowIfNull(onScan);
        // Each claim is its own delegate object, so the same handler claimed twice is released one
        // claim at a time.
        Action<ScanEvent> claim = e => onScan(e);
        lock (_gate) _claims.Add(claim);
        return new Release(() => { lock (_gate) _claims.Remove(claim); });
    }

    private void Publish(ScanEvent e)
    {
        Action<ScanEvent>? to;
        lock (_gate)
        {
            var now = _clock();
            if (_repeatMs > 0 && e.Raw == _lastRaw && now - _lastMs < _repeatMs) return;
            _lastRaw = e.Raw;
            _lastMs = now;
            to = _claims.Count > 0 ? _claims[^1] : null;
        }
        // Nobody holds the scanner: the scan is dropped.
        to?.Invoke(KindOf(e));
    }

    /// <summary>A card track becomes a <see cref="ScanEvent.MagStripe"/>, anything else a <see cref="ScanEvent.Barcode"/>.</summary>
    private static ScanEvent KindOf(ScanEvent e)
    {
        var m = Track.Match(e.Raw);
        if (!m.Success) return new ScanEvent.Barcode(e);
        return new ScanEvent.MagStripe(e, m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
    }

    private sealed class Release(Action release) : IDisposable
    {
        private Action? _release = release;

        public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
    }
}
