using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.App.Ui;

/// <summary>
/// Classifies this device's input: whether a touch screen is present, from an override or the
/// kernel's input device list, and the form factor that follows from it.
/// </summary>
internal static partial class PosDeviceClass
{
    private const int AbsX = 0x00, AbsY = 0x01;        // absolute pointer (tablet/digitiser)
    private const int AbsMtPositionX = 0x35, AbsMtPositionY = 0x36;
    private const int BtnTouch = 0x14a;
    private const int PropPointer = 0x00, PropDirect = 0x01;

    public static bool HasTouch()
        => HasTouch(
            Environment.GetEnvironmentVariable("GARVORA_POS_TOUCH"),
            () => File.ReadAllText("/proc/bus/input/devices"));

    /// <summary>
    /// Touch from the override ("1"/"true"/"touch" or "0"/"false"/"desktop"), else from the kernel's
    /// input list: a direct (on-screen) device, not a touchpad, with multitouch axes or X/Y plus BTN_TOUCH.
    /// An unreadable list means no touch.
    /// </summary>
    internal static bool HasTouch(string? forced, Func<string> devices)
    {
        switch (forced?.Trim().ToLowerInvariant())
        {
            case "1" or "true" or "touch": return true;
            case "0" or "false" or "desktop": return false;
        }
        string list;
        try { list = devices(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        foreach (var block in list.Replace("\r", "").Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
        {
            string Mask(string name) => block.Split('\n')
                .FirstOrDefault(l => l.StartsWith("B: " + name + "=", StringComparison.Ordinal))?[(name.Length + 4)..] ?? "";
            var prop = Mask("PROP");
            var abs = Mask("ABS");
            if (!Bit(prop, PropDirect) || Bit(prop, PropPointer)) continue;
            if ((Bit(abs, AbsMtPositionX) && Bit(abs, AbsMtPositionY))
                || (Bit(abs, AbsX) && Bit(abs, AbsY) && Bit(Mask("KEY"), BtnTouch)))
                return true;
        }
        return false;
    }

    // A [w0]...[wN] mask → bit n (the highest word is the first token).
    internal static bool Bit(string mask, int n)
    {
        var words = mask.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Words count from the end. With mask "1 0", bit 64 reads "1" and is set, while bit 0
        // reads "0". A bit past the first word gives false.
        var fromEnd = words.Length - 1 - n / 64;
        return fromEnd >= 0
            && ulong.TryParse(words[fromEnd], System.Globalization.NumberStyles.HexNumber, null, out var w)
            && (w >> n % 64 & 1) == 1;
    }

    /// <summary>Classifies this device from the primary screen's logical short side (1080 when
    /// there is none) and whether touch is present.</summary>
    public static PosFormFactor Detect(bool? touchOverride = null)
    {
        var logicalHeight = 1080;
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: { } window }
            && window.Screens.Primary is { } screen)
            logicalHeight = (int)(Math.Min(screen.Bounds.Width, screen.Bounds.Height) / Math.Max(screen.Scaling, 1));
        return PosFormFactors.Of(logicalHeight, touchOverride ?? HasTouch());
    }

    public static bool TouchInput(bool? touchOverride = null)
        => PosFormFactors.TouchInput(touchOverride, HasTouch);
}
