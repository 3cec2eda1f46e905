/*
 * Turns a till scheme and its options into the flat list of keyed resources that PosTheme.Write
 * copies into the application's resource dictionary, key by key, so each later write replaces the
 * earlier values under the same keys. Each colour goes in twice, as a Color under "Key.Color" and
 * an immutable brush under "Key". The accent is first pushed to 3:1 against the surface, and each
 * status colour gets a soft tint and a readable text shade. Sizes follow the touch and large
 * options, the tile radius and border width follow their options, and shadows follow the dark
 * base.
 */
using Avalonia;
using Avalonia.Media;

namespace Garvora.UI.Theme;

/// <summary>
/// Tags each value with its type, so a reader of the list can tell a Color from a Brush under
/// similar keys.
/// </summary>
public enum PosResourceKind
{
    Color,
    Brush,
    GradientBrush,
    Double,
    Thickness,
    CornerRadius,
    FontWeight,
    FontFamily,
    Shadow,
}

/// <summary>One theme resource: its key, what it is and its value.</summary>
public sealed record PosResource(string Key, PosResourceKind Kind, object Value);

/// <summary>
/// Every resource the till's controls bind by key, computed from a scheme and the options: colours
/// (each as "Key" brush and "Key.Color"), sizes, radii, paddings, weights and fonts.
/// </summary>
public static partial class PosThemeResources
{
    public static IReadOnlyList<PosResource> For(GarvoraPosTheme theme, PosThemeOptions options)
    {
        // The 160 is only the starting capacity; the list grows if more entries are added.
        var list = new List<PosResource>(160);
        uint surface = theme.BgSurface & 0xFFFFFFu;
        // ReadableAccent masks off the alpha byte and steps the accent away from the surface until
        // it reaches 3:1. Every accent-derived entry below starts from this value, not from
        // theme.Accent.
        uint accent = PosScreenTheme.ReadableAccent(theme.Accent, surface);

        // The byte casts keep the low eight bits of each shift, which drops the alpha byte:
        // 0xFF2563EB gives R 0x25, G 0x63, B 0xEB.
        void Rgb(string key, uint rgb)
        {
            var c = Avalonia.Media.Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
            list.Add(new PosResource(key + ".Color", PosResourceKind.Color, c));
            list.Add(new PosResource(key, PosResourceKind.Brush, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(c)));
        }
        // Blends a colour toward the surface, 85% on light bases and 75% on dark ones. A black
        // channel over a white surface becomes 0 + 255 × 0.85 = 216.75, which rounds to 217.
        uint Soft(uint c) => PosScreenTheme.Mix(c & 0xFFFFFFu, surface, theme.IsDark ? 0.75 : 0.85);
        // Shifts the colour until it reaches 3:1 against its own soft tint, so "…Text" stays
        // readable on "…Soft".
        uint Text(uint c) => PosScreenTheme.ReadableAccent(c, Soft(c));

        Rgb("Pos.BgApp", theme.BgApp);
        Rgb("Pos.BgPanel", theme.BgPanel);
        Rgb("Pos.BgSurface", theme.BgSurface);
        Rgb("Pos.BgSurfaceAlt", theme.BgSurfaceAlt);
        Rgb("Pos.BackgroundSecondary", theme.BgSurfaceAlt);
        Rgb("Pos.TileBg", theme.BgSurface);
        Rgb("Pos.TileText", theme.TextPrimary);
        Rgb("Pos.ChipBg", theme.BgSurfaceAlt);
        Rgb("Pos.Border", theme.Border);
        Rgb("Pos.BorderStrong", theme.BorderStrong);
        Rgb("Pos.Divider", theme.Border);
        Rgb("Pos.TextPrimary", theme.TextPrimary);
        Rgb("Pos.TextSecondary", theme.TextSecondary);
        Rgb("Pos.TextMuted", theme.TextMuted);
        Rgb("Pos.TextDisabled", theme.TextDisabled);
        Rgb("Pos.DisabledText", theme.TextDisabled);
        Rgb("Pos.DisabledBg", theme.BgPanel);
        Rgb("Pos.DisabledBorder", theme.Border);
        Rgb("Pos.Cold", theme.TextMuted);
        Rgb("Pos.Accent", accent);
        Rgb("Pos.AccentSoft", Soft(accent));
        Rgb("Pos.AccentText", Text(accent));
        Rgb("Pos.OnAccent", PosScreenTheme.OnAccent(accent));
        Rgb("Pos.OnAccentSoft", Text(accent));
        // Each status colour yields four pairs: the colour itself, its Soft tint, its Text shade
        // and its On foreground.
        foreach (var (name, c) in new[] { ("Info", theme.Info), ("Success", theme.Success), ("Warning", theme.Warning), ("Danger", theme.Danger) })
        {
            Rgb("Pos." + name, c);
            Rgb("Pos." + name + "Soft", Soft(c));
            Rgb("Pos." + name + "Text", Text(c));
            Rgb("Pos.On" + name, PosScreenTheme.OnAccent(c));
        }
        Rgb("Garvora.Surface", theme.BgSurface);
        Rgb("Garvora.Surface.Bright", theme.BorderStrong);
        // Written by hand because Rgb would drop the 0x99 alpha.
        var overlay = Avalonia.Media.Color.FromArgb(0x99, 0, 0, 0);
        list.Add(new PosResource("Pos.BgOverlay.Color", PosResourceKind.Color, overlay));
        list.Add(new PosResource("Pos.BgOverlay", PosResourceKind.Brush, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(overlay)));

        // Касание поднимает цели до 48 dip, крупный вид ещё на 15 %.
        double scale = options.Large ? 1.15 : 1.0;
        // Every Num value is multiplied by scale and rounded to one decimal. With touch and large
        // on, Critical is (48 + 8) × 1.15 = 64.4, and Caption is 12 × 1.15 = 13.8.
        double target = options.Touch ? 48 : 36;
        void Num(string key, double v) => list.Add(new PosResource(key, PosResourceKind.Double, Math.Round(v * scale, 1)));
        Num("Pos.Size.Target", target);
        Num("Pos.Size.Critical", target + 8);
        Num("Pos.Size.Chip", options.Touch ? 40 : 32);
        Num("Pos.Size.Key", options.Touch ? 64 : 52);
        Num("Pos.Size.KeyCompact", options.Touch ? 52 : 44);
        Num("Pos.Size.Step", target);
        Num("Pos.Size.Icon", 20);
        Num("Pos.IconStroke", 1.75);
        Num("Pos.FontSize.Caption", 12);
        Num("Pos.FontSize.Label", 13);
        Num("Pos.FontSize.Body", 15);
        Num("Pos.FontSize.Key", 20);
        Num("Pos.FontSize.KeyQuick", 16);
        Num("Pos.FontSize.Title", 20);
        Num("Pos.FontSize.Price", 15);
        Num("Pos.FontSize.LineTotal", 16);
        Num("Pos.FontSize.Total", 24);
        Num("Pos.FontSize.HeroCompact", 22);
        Num("Pos.Scale.Small", 10);

        // With no tile radius in the options, tiles get 10.
        double tile = options.TileRadius ?? 10;
        void Radius(string key, double r) => list.Add(new PosResource(key, PosResourceKind.CornerRadius, new CornerRadius(r)));
        Radius("Pos.RadiusSm", 4);
        Radius("Pos.RadiusMd", 8);
        Radius("Pos.RadiusLg", 12);
        Radius("Pos.RadiusXl", 16);
        Radius("Pos.Radius.Badge", 999);
        Radius("Pos.Radius.Tile", tile);

        void Pad(string key, Thickness t) => list.Add(new PosResource(key, PosResourceKind.Thickness, t));
        Pad("Pos.Padding.Badge", new Thickness(8, 2));
        Pad("Pos.Padding.Tile", new Thickness(12, 10));
        Pad("Pos.Padding.Button", new Thickness(16, 8));
        Pad("Pos.Padding.Banner", new Thickness(12, 8));
        // High contrast draws borders 2 wide on every side instead of 1.
        Pad("Pos.BorderThickness", new Thickness(options.ContrastHigh ? 2 : 1));
        // Only the bottom edge, so the divider is a single line under the element.
        Pad("Pos.Divider.Thickness", new Thickness(0, 0, 0, 1));

        list.Add(new PosResource("Pos.Weight.Regular", PosResourceKind.FontWeight, FontWeight.Normal));
        list.Add(new PosResource("Pos.Weight.Bold", PosResourceKind.FontWeight, FontWeight.SemiBold));
        list.Add(new PosResource("Pos.Font.Ui", PosResourceKind.FontFamily, new FontFamily(theme.FontUi)));
        list.Add(new PosResource("Pos.Font.Numeric", PosResourceKind.FontFamily, new FontFamily(theme.FontNumeric)));
        // The dark base uses a denser shadow, 0x99 alpha against 0x33 on light bases.
        list.Add(new PosResource("Pos.Shadow.Sheet", PosResourceKind.Shadow,
            BoxShadows.Parse(theme.IsDark ? "0 8 24 0 #99000000" : "0 8 24 0 #33000000")));
        list.Add(new PosResource("Pos.Effect.RaisedHover", PosResourceKind.Shadow,
            BoxShadows.Parse(theme.IsDark ? "0 2 6 0 #66000000" : "0 2 6 0 #26000000")));
        return list;
    }
}
