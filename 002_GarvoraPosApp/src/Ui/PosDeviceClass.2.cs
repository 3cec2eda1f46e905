/*
 * Picks the device form factor from the primary screen's short side in scaled units and from
 * whether a touch sensor is present. Touch presence is decided by a HasTouch overload, given the
 * GARVORA_POS_TOUCH variable and a reader of the Linux input device list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.App.Ui;

internal static partial class PosDeviceClass
{
    /// <summary>Бит BTN_TOUCH: тач.</summary>
    const int BtnTouch = 330;
    /// <summary>Оси ABS_MT_POSITION_X/Y: мультитач.</summary>
    const int AbsMtPositionX = 53, AbsMtPositionY = 54;

    /// <summary>Есть ли сенсор.</summary>
    public static bool HasTouch() => HasTouch(Environment.GetEnvironmentVariable("GARVORA_POS_TOUCH"),
        () => File.ReadAllText("/proc/bus/input/devices"));

    /// <summary>Бит n в маске из /proc/bus/input/devices: шестнадцатеричные слова через пробел, старшее первым.</summary>
    internal static bool Bit(string mask, int n)
    {
        var words = mask.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Words are counted from the end: with three words, bit 70 falls in word 3-1-1=1, at bit 6
        // of it.
        var at = words.Length - 1 - n / 64;
        // Too few words or a word that is not hex give false instead of throwing.
        return at >= 0 && ulong.TryParse(words[at], System.Globalization.NumberStyles.HexNumber, null, out var w) && (w >> n % 64 & 1) == 1;
    }

    public static PosFormFactor Detect()
    {
        // 1080 is used when no desktop main window or primary screen is found.
        var shortSide = 1080;
        // The short side is divided by scaling, at least 1: 2160 pixels at scaling 2 gives 1080.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: { } w } && w.Screens.Primary is { } s)
            shortSide = (int)(Math.Min(s.Bounds.Width, s.Bounds.Height) / Math.Max(s.Scaling, 1));
        return PosFormFactors.Of(shortSide, HasTouch());
    }
}
