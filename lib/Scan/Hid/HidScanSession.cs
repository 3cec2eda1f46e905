using System.Text;

namespace Garvora.Scan.Hid;

/// <summary>
/// Tells a reader from a person by key timing. A reader types its symbol as one burst — every key
/// within <see cref="HidScanConfig.MaxGapMs"/> of the one before — and ends it with Enter, Tab or
/// a pause of <see cref="HidScanConfig.IdleFlushMs"/>; such a burst of at least
/// <see cref="HidScanConfig.MinLength"/> characters is a scan. Characters always pass on to the
/// focused control; the terminator of a scan is taken (also one that comes within
/// <see cref="HidScanConfig.MaxGapMs"/> after the pause ended the scan), and with <see cref="Capture"/> on
/// a code a person typed and ended with Enter is a manual scan.
/// </summary>
public sealed class HidScanSession
{
    private const char Gs = '\u001D';

    private readonly StringBuilder _buf = new();
    private int _runStart;      // where the last burst starts in _buf
    private int _runMaxGap;     // the longest gap inside the last burst
    private int _maxGap;        // the longest gap in all of _buf
    private long _lastMs;
    private long _flushedMs = long.MinValue / 2; // when a pause last ended a scan

    public HidScanSession(HidScanConfig? config = null) => Config = config ?? new HidScanConfig();

    public HidScanConfig Config { get; }

    /// <summary>Whether the keystrokes are this session's to take (no text input owns them).</summary>
    public bool Capture { get; set; }

    /// <summary>Characters read and not yet a scan.</summary>
    public int Pending => _buf.Length;

    /// <summary>Feeds one keystroke read at <paramref name="nowMs"/> (a monotonic clock).</summary>
    public HidStep OnKey(HidKey key, long nowMs)
    {
        if (key.Key is "Shift" or "Control" or "Alt" or "Meta" or "CapsLock" or "NumLock")
            return default; // a reader presses Shift for capitals: modifiers keep the burst
        var gap = _buf.Length == 0 ? 0 : (int)Math.Min(int.MaxValue, Math.Max(0, nowMs - _lastMs));

        if (key.Key is "Enter" or "Tab" && !key.Ctrl && !key.Alt)
        {
            HidScan? scan = null;
            if (gap <= Config.MaxGapMs && _buf.Length - _runStart >= Config.MinLength)
                scan = new HidScan(_buf.ToString(_runStart, _buf.Length - _runStart), false,
                    new HidTiming(Math.Max(_runMaxGap, gap)));
            else if (Capture && key.Key == "Enter" && _buf.Length >= Config.MinLength)
                scan = new HidScan(_buf.ToString(), true, new HidTiming(Math.Max(_maxGap, gap)));
            var late = _buf.Length == 0 && nowMs - _flushedMs <= Config.MaxGapMs;
            Reset();
            return new HidStep(scan, scan is not null || late);
        }

        char[] text;
        if (key.Ctrl && key.Key == "]") text = [Gs];          // Ctrl+] is GS
        else if (!key.Ctrl && !key.Alt && IsText(key.Key)) text = key.Key.ToCharArray();
        else
        {
            Reset(); // another key or chord: no scan goes on through it
            return default;
        }

        if (gap > Config.MaxGapMs)
        {
            // Too slow for a reader: a new burst starts here. A person's keys are kept only while
            // they are the session's, for a manual code.
            if (Capture) _maxGap = Math.Max(_maxGap, gap);
            else Reset();
            _runStart = _buf.Length;
            _runMaxGap = 0;
        }
        else
        {
            _runMaxGap = Math.Max(_runMaxGap, gap);
            _maxGap = Math.Max(_maxGap, gap);
        }
        _buf.Append(text);
        _lastMs = nowMs;
        return default;
    }

    /// <summary>
    /// After a pause: a reader burst with no terminator is a scan once
    /// <see cref="HidScanConfig.IdleFlushMs"/> have passed since its last key.
    /// </summary>
    public HidScan? FlushIfIdle(long nowMs)
    {
        if (_buf.Length == 0 || Config.IdleFlushMs <= 0 || nowMs - _lastMs < Config.IdleFlushMs) return null;
        HidScan? scan = null;
        if (_buf.Length - _runStart >= Config.MinLength)
            scan = new HidScan(_buf.ToString(_runStart, _buf.Length - _runStart), false, new HidTiming(_runMaxGap));
        // A person's slow keys stay for their Enter while they are the session's.
        if (scan is not null || !Capture) Reset();
        if (scan is not null) _flushedMs = nowMs;
        return scan;
    }

    /// <summary>Drops whatever was read.</summary>
    public void Reset()
    {
        _buf.Clear();
        _runStart = 0;
        _runMaxGap = 0;
        _maxGap = 0;
        _flushedMs = long.MinValue / 2;
    }

    /// <summary>One character (a surrogate pair counts as one), no control character.</summary>
    private static bool IsText(string key) =>
        key.Length is 1 or 2 && Rune.TryGetRuneAt(key, 0, out var r) && r.Utf16SequenceLength == key.Length
        && !Rune.IsControl(r);
}
