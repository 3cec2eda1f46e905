using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Icons;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// Vector line icon placed in front of an action label. The stroke takes the label's foreground colour and
/// the <c>Pos.IconStroke</c> thickness resource; the glyph is sized from the label's font size.
/// </summary>
internal static class PosActionIcon
{
    /// <summary>
    /// Glyph side is the label font size times this factor, so a 14 pt label gets a 16.1 unit
    /// square.
    /// </summary>
    public const double Em = 1.15;

    /// <summary>
    /// Skalira se prema stvarnoj veličini akcije. Stroke se veže za dinamički stil ključ.
    /// </summary>
    public static Viewbox Glyph(PosIconName name, TextBlock label)
    {
        // The path data is drawn on the 24 by 24 canvas below, which the Viewbox scales uniformly
        // to the glyph size.
        Path shape = new() { Data = StreamGeometry.Parse(PosIcons.PathData(name)), StrokeThickness = 2, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round, IsHitTestVisible = false };
        _ = shape.Res(Path.StrokeThicknessProperty, "Pos.IconStroke");
        _ = shape.Bind(Path.StrokeProperty, label.GetObservable(TextBlock.ForegroundProperty));
        Canvas box = new() { Width = 24, Height = 24, IsHitTestVisible = false };
        box.Children.Add(shape);
        Viewbox glyph = new()
        {
            Child = box,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Avalonia.Thickness(0, 0, 6, 0),
            IsHitTestVisible = false
        };
        // Max keeps the glyph at least 1.15 units square even when the font size is zero or
        // negative.
        void sync() => glyph.Width = glyph.Height = System.Math.Max(1, label.FontSize) * Em;
        sync();
        // Resizes when the label's font size changes later. The handler stays attached for as long
        // as the label lives.
        label.PropertyChanged += (_, e) => { if (e.Property == TextBlock.FontSizeProperty) sync(); };
        return glyph;
    }

    public static StackPanel Row(PosIconName name, TextBlock label)
    {
        label.VerticalAlignment = VerticalAlignment.Center;
        StackPanel row = new() { Orientation = Orientation.Horizontal };
        // Glyph first, label second: LabelOf reads the text from the child at index 1.
        row.Children.Add(Glyph(name, label));
        row.Children.Add(label);
        return row;
    }

    /// <summary>
    /// Puts the glyph in front of a plain text content; any other content is left unchanged.
    /// </summary>
    public static T With<T>(T control, PosIconName name) where T : ContentControl
    {
        // Only string content is wrapped, so calling this again on an already built row adds no
        // second glyph.
        if (control.Content is not string text) return control;
        control.Content = Row(name, new TextBlock { Text = text });
        return control;
    }

    /// <summary>
    /// Visible action label, recovered from plain text content or from a row built by <see cref="Row"/>.
    /// </summary>
    public static string LabelOf(ContentControl control) => control.Content switch
    {
        string plain => plain,
        StackPanel { Children.Count: 2 } row when row.Children[1] is TextBlock t => t.Text!,
        _ => null!
    };
}
