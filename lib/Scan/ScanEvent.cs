using Garvora.Scan.Hid;

namespace Garvora.Scan;

/// <summary>Where a scan came from.</summary>
public enum ScanSource
{
    /// <summary>A keyboard-wedge reader typing into the app.</summary>
    HidWedge,

    /// <summary>A code the person typed by hand.</summary>
    Manual,

    /// <summary>A card reader.</summary>
    Card,
}

/// <summary>
/// One scan as the sources deliver it. The <see cref="ScanHub"/> hands its claimers the kind it
/// reads in <see cref="Raw"/>: a <see cref="MagStripe"/> for a card track, else a <see cref="Barcode"/>.
/// </summary>
public class ScanEvent
{
    public ScanEvent(string raw, ScanSource source, long utcMs)
    {
        Raw = raw ?? "";
        Source = source;
        UtcMs = utcMs;
    }

    /// <summary>The same scan, as one of the kinds.</summary>
    private protected ScanEvent(ScanEvent e) : this(e.Raw, e.Source, e.UtcMs)
    {
        DeviceId = e.DeviceId;
        Via = e.Via;
        HidTiming = e.HidTiming;
    }

    /// <summary>The characters as read, terminator not included.</summary>
    public string Raw { get; }

    public ScanSource Source { get; }

    /// <summary>Wall-clock time of the read, Unix milliseconds.</summary>
    public long UtcMs { get; }

    public string? DeviceId { get; init; }

    /// <summary>The channel: "hid" for keystrokes.</summary>
    public string? Via { get; init; }

    /// <summary>Key timing of a keystroke scan; null for other channels.</summary>
    public HidTiming? HidTiming { get; init; }

    /// <summary>Wall-clock now, Unix milliseconds.</summary>
    public static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>A symbol: the code is <see cref="ScanEvent.Raw"/>.</summary>
    public sealed class Barcode : ScanEvent
    {
        internal Barcode(ScanEvent e) : base(e) { }
    }

    /// <summary>A magnetic card track (track 1 <c>%B…^…</c> or track 2 <c>;…=…</c>).</summary>
    public sealed class MagStripe : ScanEvent
    {
        internal MagStripe(ScanEvent e, string cardNumber) : base(e) => CardNumber = cardNumber;

        /// <summary>The card number (PAN) read from the track.</summary>
        public string CardNumber { get; }
    }
}
