namespace Garvora.Scan.Hid;

/// <summary>
/// One keystroke as the reader sent it, whatever the keyboard layout: a named key ("Enter",
/// "Tab", "F1"…), one typed character, or a Ctrl/Alt chord.
/// </summary>
/// <param name="Key">The key name, or the character typed.</param>
/// <param name="Code">The physical key's name where it matters (Ctrl+] is "BracketRight"), else null.</param>
public sealed record HidKey(string Key, string? Code, bool Ctrl, bool Shift, bool Alt);

/// <summary>Key timing of a keystroke scan.</summary>
/// <param name="MaxGapMs">The longest gap between two of its keys, terminator included.</param>
public sealed record HidTiming(int MaxGapMs);

/// <summary>A scan read from keystrokes.</summary>
/// <param name="Raw">The characters, terminator not included.</param>
/// <param name="Manual">Typed by a person with no text field to take it, not by a reader.</param>
public sealed record HidScan(string Raw, bool Manual, HidTiming Timing);

/// <summary>What one keystroke did: the scan it completed, if any, and whether the key is taken.</summary>
public readonly record struct HidStep(HidScan? Scan, bool Handled);

/// <summary>A view that takes a keyboard-wedge scan itself instead of the scan going to the hub's claimers.</summary>
public interface IHidDirectInput
{
    /// <summary>Takes <paramref name="scan"/>; false leaves it to the hub.</summary>
    bool OnHidScan(ScanEvent scan);
}
