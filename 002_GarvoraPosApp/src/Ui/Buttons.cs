using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace Garvora.Pos.App.Ui;

/// <summary>Theme keys of the till's UI.</summary>
public static class GarvoraUi
{
    /// <summary>The primary (accent) fill: the chosen one of a pair of choice buttons.</summary>
    public const string PrimaryTokenKey = "Pos.Accent";
}

/// <summary>Button looks set from theme keys (they follow the theme when it changes).</summary>
public static class Buttons
{
    /// <summary>Fills the button with the theme brush <paramref name="key"/>.</summary>
    public static void SetBackground(Control button, string key) => button.Res(TemplatedControl.BackgroundProperty, key);
}
