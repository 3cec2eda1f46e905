namespace Garvora.UI.Theme;

/// <summary>
/// Colour arithmetic for screen palettes: mixing and WCAG contrast. Colours are 0xRRGGBB; the top
/// byte is ignored.
/// </summary>
public static class PosScreenTheme
{
    /// <summary>Moves <paramref name="from"/> toward <paramref name="to"/> by <paramref name="t"/> (0…1).</summary>
    public static uint Mix(uint from, uint to, double t)
    {
        t = Math.Clamp(t, 0, 1);
        uint Channel(int shift)
        {
            double a = (from >> shift) & 0xFF, b = (to >> shift) & 0xFF;
            return (uint)Math.Round(a + (b - a) * t) << shift;
        }
        return Channel(16) | Channel(8) | Channel(0);
    }

    /// <summary>WCAG contrast ratio of two colours, 1…21.</summary>
    public static double Contrast(uint a, uint b)
    {
        double la = Luminance(a), lb = Luminance(b);
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    /// <summary>
    /// The accent as it can stand as text and fill on <paramref name="surface"/>: darkened on light
    /// surfaces (lightened on dark ones) in small steps until it reaches 3:1.
    /// </summary>
    public static uint ReadableAccent(uint accent, uint surface)
    {
        accent &= 0xFFFFFFu;
        surface &= 0xFFFFFFu;
        uint toward = Luminance(surface) > 0.5 ? 0u : 0xFFFFFFu;
        var c = accent;
        for (int i = 1; i <= 20 && Contrast(c, surface) < 3.0; i++)
            c = Mix(accent, toward, i * 0.05);
        return c;
    }

    /// <summary>White or near-black, whichever reads better on <paramref name="fill"/>.</summary>
    public static uint OnAccent(uint fill)
    {
        fill &= 0xFFFFFFu;
        return Contrast(0xFFFFFFu, fill) >= Contrast(0x111111u, fill) ? 0xFFFFFFu : 0x111111u;
    }

    internal static double Luminance(uint rgb)
    {
        static double Lin(uint c)
        {
            double s = c / 255.0;
            return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Lin((rgb >> 16) & 0xFF) + 0.7152 * Lin((rgb >> 8) & 0xFF) + 0.0722 * Lin(rgb & 0xFF);
    }
}

/// <summary>The seven steps of Fluent's accent ramp, 0xRRGGBB each.</summary>
public sealed record AccentRamp(uint Accent, uint Light1, uint Light2, uint Light3, uint Dark1, uint Dark2, uint Dark3);

/// <summary>Which Fluent resources take which ramp step, per variant.</summary>
public static class FluentAccentMap
{
    public static IEnumerable<(string Key, uint Rgb, double Opacity)> For(AccentRamp ramp, bool dark)
    {
        // Fluent's own rule: dark variants fill with the light steps, light variants with the dark ones.
        uint rest = dark ? ramp.Light2 : ramp.Dark1;
        uint hover = dark ? ramp.Light1 : ramp.Dark2;
        uint pressed = dark ? ramp.Light3 : ramp.Dark3;
        yield return ("AccentButtonBackground", rest, 1);
        yield return ("AccentButtonBackgroundPointerOver", hover, 0.9);
        yield return ("AccentButtonBackgroundPressed", pressed, 0.8);
        yield return ("AccentButtonBorderBrush", rest, 1);
        yield return ("ToggleButtonBackgroundChecked", rest, 1);
        yield return ("ToggleButtonBackgroundCheckedPointerOver", hover, 0.9);
        yield return ("ToggleButtonBackgroundCheckedPressed", pressed, 0.8);
        yield return ("CheckBoxCheckBackgroundFillChecked", rest, 1);
        yield return ("CheckBoxCheckBackgroundFillCheckedPointerOver", hover, 0.9);
        yield return ("CheckBoxCheckBackgroundFillCheckedPressed", pressed, 0.8);
        yield return ("RadioButtonOuterEllipseCheckedFill", rest, 1);
        yield return ("RadioButtonOuterEllipseCheckedFillPointerOver", hover, 0.9);
        yield return ("RadioButtonOuterEllipseCheckedFillPressed", pressed, 0.8);
        yield return ("ToggleSwitchFillOn", rest, 1);
        yield return ("ToggleSwitchFillOnPointerOver", hover, 0.9);
        yield return ("ToggleSwitchFillOnPressed", pressed, 0.8);
        yield return ("TextControlBorderBrushFocused", rest, 1);
        yield return ("ComboBoxItemBackgroundSelected", ramp.Accent, 0.2);
        yield return ("ListBoxItemBackgroundSelected", ramp.Accent, 0.2);
    }
}
