using Avalonia.Controls;
using Avalonia.Layout;

namespace Garvora.UI.Layout;

public enum GarvoraStackOrientation
{
    Vertical = 0,
    Horizontal = 1,
}

/// <summary>A stack with a gap between its children, vertical unless told otherwise.</summary>
public class GarvoraStack : StackPanel
{
    /// <summary>The space between two children, in dip.</summary>
    public double Gap { get => Spacing; set => Spacing = value; }

    public new GarvoraStackOrientation Orientation
    {
        get => base.Orientation == Avalonia.Layout.Orientation.Horizontal ? GarvoraStackOrientation.Horizontal : GarvoraStackOrientation.Vertical;
        set => base.Orientation = value == GarvoraStackOrientation.Horizontal ? Avalonia.Layout.Orientation.Horizontal : Avalonia.Layout.Orientation.Vertical;
    }
}
