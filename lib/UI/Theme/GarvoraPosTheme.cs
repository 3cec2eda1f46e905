namespace Garvora.UI.Theme;

/// <summary>
/// One colour scheme of the till. Colours are 0xFF_RRGGBB; <see cref="Base"/> is "light" or "dark"
/// and decides which Fluent variant the scheme sits on.
/// </summary>
public sealed record GarvoraPosTheme(
    string Id,
    string Name,
    string NameEn,
    string Base,
    uint Accent,
    uint OnAccent,
    uint BgApp,
    uint BgPanel,
    uint BgSurface,
    uint BgSurfaceAlt,
    uint Border,
    uint BorderStrong,
    uint TextPrimary,
    uint TextSecondary,
    uint TextMuted,
    uint TextDisabled,
    uint Info,
    uint Success,
    uint Warning,
    uint Danger,
    string FontUi = "Inter, Noto Sans, DejaVu Sans, sans-serif",
    string FontNumeric = "Roboto Mono, DejaVu Sans Mono, monospace",
    double RadiusSm = 4)
{
    public bool IsDark => Base == "dark";

    /// <summary>The accent as it reads as text on the surface.</summary>
    public uint AccentText => 0xFF000000u | PosScreenTheme.ReadableAccent(Accent, BgSurface);

    /// <summary>The success colour as it reads as text on the surface.</summary>
    public uint SuccessText => 0xFF000000u | PosScreenTheme.ReadableAccent(Success, BgSurface);
}

/// <summary>Фиксированный список схем кассы.</summary>
public static class GarvoraPosThemes
{
    public static readonly GarvoraPosTheme Light = new(
        "light", "Светлая", "Light", "light",
        Accent: 0xFF2563EBu, OnAccent: 0xFFFFFFFFu,
        BgApp: 0xFFF3F4F6u, BgPanel: 0xFFE5E7EBu, BgSurface: 0xFFFFFFFFu, BgSurfaceAlt: 0xFFF9FAFBu,
        Border: 0xFFD1D5DBu, BorderStrong: 0xFF9CA3AFu,
        TextPrimary: 0xFF111827u, TextSecondary: 0xFF374151u, TextMuted: 0xFF6B7280u, TextDisabled: 0xFF9CA3AFu,
        Info: 0xFF2563EBu, Success: 0xFF059669u, Warning: 0xFFD97706u, Danger: 0xFFDC2626u);

    private static readonly GarvoraPosTheme Dark = new(
        "dark", "Тёмная", "Dark", "dark",
        Accent: 0xFF60A5FAu, OnAccent: 0xFF0B1220u,
        BgApp: 0xFF0F172Au, BgPanel: 0xFF111827u, BgSurface: 0xFF1F2937u, BgSurfaceAlt: 0xFF273244u,
        Border: 0xFF374151u, BorderStrong: 0xFF4B5563u,
        TextPrimary: 0xFFF9FAFBu, TextSecondary: 0xFFD1D5DBu, TextMuted: 0xFF9CA3AFu, TextDisabled: 0xFF6B7280u,
        Info: 0xFF60A5FAu, Success: 0xFF34D399u, Warning: 0xFFFBBF24u, Danger: 0xFFF87171u);

    private static readonly GarvoraPosTheme Graphite = Dark with
    {
        Id = "graphite", Name = "Графит", NameEn = "Graphite",
        Accent = 0xFFF59E0Bu, OnAccent = 0xFF111111u,
        BgApp = 0xFF18181Bu, BgPanel = 0xFF1C1C1Fu, BgSurface = 0xFF27272Au, BgSurfaceAlt = 0xFF303036u,
        Border = 0xFF3F3F46u, BorderStrong = 0xFF52525Bu,
    };

    private static readonly GarvoraPosTheme Mint = Light with
    {
        Id = "mint", Name = "Мята", NameEn = "Mint",
        Accent = 0xFF0F766Eu, Info = 0xFF0E7490u,
        BgApp = 0xFFEEF6F4u, BgPanel = 0xFFDCEDE8u, BgSurfaceAlt = 0xFFF5FAF8u,
    };

    public static IReadOnlyList<GarvoraPosTheme> All { get; } = [Light, Dark, Graphite, Mint];

    public static GarvoraPosTheme? ById(string? id) =>
        id is null ? null : All.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>The scheme by id; an unknown id falls back to the plain scheme of its base.</summary>
    public static GarvoraPosTheme Resolve(string? id, string? @base = null) =>
        ById(id) ?? (@base == "dark" ? Dark : Light);
}
