using Avalonia.Controls;

namespace Garvora.Pos.App.Ui;

/// <summary>
/// The screens set a text field's hint as PlaceholderText; Avalonia 11's TextBox calls it
/// Watermark. This maps the one name onto the other.
/// </summary>
public static class TextBoxPlaceholder
{
    extension(TextBox box)
    {
        public string? PlaceholderText
        {
            get => box.Watermark;
            set => box.Watermark = value;
        }
    }
}
