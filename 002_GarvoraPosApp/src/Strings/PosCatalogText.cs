using Avalonia.Controls;
using Garvora.Pos.App.Ui;

namespace Garvora.Pos.App.Strings;

/// <summary>Text blocks of the catalog sheets in the till's text styles.</summary>
public static class PosCatalogText
{
    /// <summary>A text in the style <paramref name="style"/>; <paramref name="wrap"/> wraps long text.</summary>
    public static TextBlock Text(string text, string style, bool wrap = false) => Ux.Text(text, style, wrap: wrap);

    /// <summary>A caption line.</summary>
    public static TextBlock Caption(string text) => Ux.Caption(text);
}
