/*
 * Shared UI enumerations for banner tones, button kinds, sheet placements and accessibility roles,
 * each member given an explicit number that stays fixed if members are reordered.
 */
namespace Garvora.Pos.App.Ui;

public enum BannerTone
{
    Info = 0,
    Warning = 1,
    Error = 2,
    Success = 3,
    Accent = 4,
    Muted = 5,
    Busy = 6,
}

public enum ButtonKind
{
    Normal = 0,
    Primary = 1,
    Danger = 2,
    Critical = 3,
    DangerSolid = 4,
    Tonal = 5,
    Quiet = 6,
    Ghost = 7,
    Accent = 8,
    Active = 9,
    Chip = 10,
    Confirm = 11,
    HeroTonal = 12,
    Secondary = 13,
    Subtle = 14,
    Success = 15,
}

public enum SheetPlacement
{
    Right = 0,
    Left = 1,
    Center = 2,
}

/// <summary>What a grouped part is to assistive technology.</summary>
public enum AccessibilityRole
{
    Text = 0,
    ListItem = 1,
}
