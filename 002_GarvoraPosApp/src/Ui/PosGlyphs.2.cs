namespace Garvora.Pos.App.Ui;

/// <summary>Maps Segoe glyph codes to the glyphs of the bundled icon font.</summary>
public static class PosGlyphs
{
    public const string Menu = "\uF561";
    public const string Dismiss = "\uF36A";
    public const string Search = "\uF690";
    public const string Swap = "\uF18E";
    public const string Scan = "\uF04C";

    /// <summary>
    /// Codes that are not in the map come back unchanged, so a glyph that is already from the
    /// bundled font also works here.
    /// </summary>
    public static string FromSegoe(string glyph) => glyph switch
    {
        "\uE700" => Menu,
        "\uE711" => Dismiss,
        "\uE721" => Search,
        "\uE8AB" => Swap,
        "\uED14" => Scan,
        _ => glyph,
    };
}
