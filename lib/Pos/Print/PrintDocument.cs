using System.Text;

namespace Garvora.Pos.Print;

/// <summary>
/// Строка бумажного документа: "text", "cols" (Left слева, Right справа), "rule" (черта), "feed" (Count пустых строк),
/// "barcode"/"qr" (Code), "image" (PNG в base64).
/// </summary>
public sealed record PrintLine
{
    public string Type { get; init; } = "text";
    public string? Text { get; init; }
    public string? Left { get; init; }
    public string? Right { get; init; }
    /// <summary>"left", "center", "right".</summary>
    public string? Align { get; init; }
    public bool Bold { get; init; }
    /// <summary>2 и больше — двойной размер.</summary>
    public int? Size { get; init; }
    public int? Count { get; init; }
    public string? Image { get; init; }
    public string? Code { get; init; }
    /// <summary>"code128", "ean13", "datamatrix", …</summary>
    public string? Symbology { get; init; }

    public static PrintLine Of(string text, string? align = null, bool bold = false) => new() { Text = text, Align = align, Bold = bold };
    public static PrintLine Cols(string left, string right, bool bold = false) => new() { Type = "cols", Left = left, Right = right, Bold = bold };
    public static readonly PrintLine Rule = new() { Type = "rule" };
}

/// <summary>Бумажный документ для чекового принтера: ширина ленты в колонках (null — 42) и строки.</summary>
public sealed record PrintDocument(int? Width, IReadOnlyList<PrintLine> Lines)
{
    /// <summary>Документ <paramref name="copies"/> раз подряд (не меньше одного), за каждым — две пустые строки.</summary>
    public PrintDocument Copies(int copies) =>
        this with { Lines = Enumerable.Repeat(Lines, Math.Max(1, copies)).SelectMany(x => x.Append(new PrintLine { Type = "feed", Count = 2 })).ToList() };

    /// <summary>Документ текстом ленты: колонки выровнены по ширине, коды — значением.</summary>
    public string ToText()
    {
        var cols = Math.Max(16, Width ?? 42);
        var sb = new StringBuilder();
        foreach (var line in Lines)
        {
            switch (line.Type)
            {
                case "rule":
                    sb.Append('-', cols).Append('\n');
                    break;
                case "feed":
                    sb.Append('\n', Math.Max(1, line.Count ?? 1));
                    break;
                case "cols":
                    var left = line.Left ?? "";
                    var right = line.Right ?? "";
                    var gap = Math.Max(1, cols - left.Length - right.Length);
                    sb.Append(left).Append(' ', gap).Append(right).Append('\n');
                    break;
                case "barcode" or "qr":
                    sb.Append(Aligned(line.Code ?? "", line.Align ?? "center", cols)).Append('\n');
                    break;
                case "image" when line.Text is null:
                    break;
                default:
                    if (line.Text is { } text)
                        sb.Append(Aligned(text, line.Align, cols)).Append('\n');
                    break;
            }
        }
        return sb.ToString();
    }

    private static string Aligned(string text, string? align, int cols) => text.Length >= cols ? text : align switch
    {
        "center" => new string(' ', (cols - text.Length) / 2) + text,
        "right" => text.PadLeft(cols),
        _ => text,
    };
}
