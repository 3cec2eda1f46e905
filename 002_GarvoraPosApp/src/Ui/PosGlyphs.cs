namespace Garvora.Pos.App.Ui;

// Segoe code points are swapped for the icon font's equivalents; anything
// without a mapping passes through unchanged.
public static class PosGlyphs
{
    public const string Menu = "\uF561";

    public const string Dismiss = "\uF36A";

    public const string Search = "\uF690";

    public const string Swap = "\uF18E";

    public const string Scan = "\uF04C";

    public const string Keyboard = "\uF4B9";

    /// <summary>
    /// The match is on the whole string. Text with more than one character, or a glyph plus
    /// anything else, comes back unchanged.
    /// </summary>
    public static string FromSegoe(string glyph) => glyph switch
    {
        "\uE700" => Menu,
        "\uE711" => Dismiss,
        "\uE721" => Search,
        "\uE8AB" => Swap,
        "\uED14" => Scan,
        "\uE765" => Keyboard,
        _ => glyph,
    };
}
