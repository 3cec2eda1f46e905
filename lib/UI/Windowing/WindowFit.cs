using System.Text.Json;

namespace Garvora.UI.Windowing;

/// <summary>A rectangle in physical pixels.</summary>
public readonly record struct PixelBox(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;

    public int Bottom => Y + Height;

    public bool Contains(int x, int y) => x >= X && x < Right && y >= Y && y < Bottom;
}

/// <summary>One screen: its work area (without panels) in pixels, its scaling and whether it is the primary one.</summary>
public sealed record ScreenArea(PixelBox Work, double Scale, bool IsPrimary);

/// <summary>A window's last normal bounds in pixels and whether it was maximized.</summary>
public sealed record SavedWindowBounds(int X, int Y, int Width, int Height, bool Maximized);

/// <summary>Where and how large a window opens: bounds in pixels, sizes in dip for Avalonia.</summary>
public sealed record WindowPlacement(ScreenArea Screen, PixelBox Bounds, bool Maximized, double MinWidth, double MinHeight)
{
    public double WidthDip => Bounds.Width / Screen.Scale;

    public double HeightDip => Bounds.Height / Screen.Scale;
}

/// <summary>
/// Fits a window to the desktop: the remembered bounds when their screen is still there, else the
/// preferred size centred on the startup screen, never beyond its work area.
/// </summary>
public static class WindowFit
{
    /// <summary>Null when nothing is known about the screens.</summary>
    public static WindowPlacement? Place(IReadOnlyList<ScreenArea> screens, ScreenArea? current,
        double preferredWidth, double preferredHeight, double minWidth, double minHeight, SavedWindowBounds? saved)
    {
        if (saved is not null)
        {
            // Запомненные границы — только если их экран ещё подключён.
            var box = new PixelBox(saved.X, saved.Y, saved.Width, saved.Height);
            var home = screens.FirstOrDefault(s => s.Work.Contains(box.X + box.Width / 2, box.Y + box.Height / 2));
            if (home is not null && box.Width > 0 && box.Height > 0)
                return Fit(home, Clamp(home, box), saved.Maximized, minWidth, minHeight);
        }

        var screen = current ?? screens.FirstOrDefault(s => s.IsPrimary) ?? screens.FirstOrDefault();
        if (screen is null)
            return null;
        int width = Math.Min((int)Math.Round(preferredWidth * screen.Scale), screen.Work.Width);
        int height = Math.Min((int)Math.Round(preferredHeight * screen.Scale), screen.Work.Height);
        var centred = new PixelBox(
            screen.Work.X + (screen.Work.Width - width) / 2,
            screen.Work.Y + (screen.Work.Height - height) / 2,
            width, height);
        // Рабочая область меньше минимума — окно открывается развёрнутым.
        bool cramped = screen.Work.Width < minWidth * screen.Scale || screen.Work.Height < minHeight * screen.Scale;
        return Fit(screen, centred, cramped, minWidth, minHeight);
    }

    /// <summary>
    /// Moves <paramref name="bounds"/> inside the work area; a box larger than the area is cut to it.
    /// </summary>
    public static PixelBox Clamp(ScreenArea area, PixelBox bounds)
    {
        var work = area.Work;
        int width = Math.Min(bounds.Width, work.Width);
        int height = Math.Min(bounds.Height, work.Height);
        int x = Math.Clamp(bounds.X, work.X, work.Right - width);
        int y = Math.Clamp(bounds.Y, work.Y, work.Bottom - height);
        return new PixelBox(x, y, width, height);
    }

    private static WindowPlacement Fit(ScreenArea screen, PixelBox bounds, bool maximized, double minWidth, double minHeight) =>
        new(screen, bounds, maximized,
            Math.Min(minWidth, screen.Work.Width / screen.Scale),
            Math.Min(minHeight, screen.Work.Height / screen.Scale));
}

/// <summary>The window bounds file: read at start, written at close.</summary>
public static class WindowBoundsStore
{
    /// <summary>Null when the file is missing or unreadable.</summary>
    public static SavedWindowBounds? Load(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<SavedWindowBounds>(File.ReadAllText(path)) : null;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static void Save(string path, SavedWindowBounds bounds)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(bounds));
    }
}
