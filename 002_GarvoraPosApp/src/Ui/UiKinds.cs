namespace Garvora.Pos.App.Ui;

public enum BannerTone
{
    Info = 0,
    Warning = 1,
    Error = 2,
    Success = 3,
}

public enum ButtonKind
{
    Normal = 0,
    Primary = 1,
    Danger = 2,
}

/// <summary>
/// Both the tip and the void sheets open with Center.
/// </summary>
public enum SheetPlacement
{
    Right = 0,
    Left = 1,
    Center = 2,
}
