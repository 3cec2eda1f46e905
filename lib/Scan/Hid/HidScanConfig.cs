namespace Garvora.Scan.Hid;

/// <summary>How keystrokes are told apart: a reader types far faster than a person.</summary>
public sealed class HidScanConfig
{
    /// <summary>The longest gap between two keys of one reader burst; a longer gap is a person typing.</summary>
    public int MaxGapMs { get; init; } = 15;

    /// <summary>The fewest characters a scan has.</summary>
    public int MinLength { get; init; } = 4;

    /// <summary>A burst with no Enter/Tab ends after this many ms without keys; 0 waits for the terminator.</summary>
    public int IdleFlushMs { get; init; } = 100;
}
