using Garvora.Pos.Print;

namespace Garvora.Pos.Service.LabelPrint;

/// <summary>Вид блока этикетки.</summary>
public enum LabelBlockKind { Name, Prices, Weight, Bar, Barcode, Qr, UnderName, FamilyHeader, Shelf, Tariff, Mark }

/// <summary>Блок этикетки сверху вниз: текст, высота шрифта в мм, жирный ли; у кода — печатать ли текст под ним.</summary>
public sealed record LabelBlock(LabelBlockKind Kind, string Text, double FontMm, bool Bold)
{
    public bool Hri { get; init; }
    public string? Old { get; init; }
    public bool Mark { get; init; }
    public string? Per { get; init; }
}

/// <summary>Раскладка этикетки: блоки, копии, документ для термопринтера этикеток.</summary>
public static class PosLabelSheet
{
    /// <summary>Блоки этикетки: категория, название, цена (у ценника крупно), вес, код.</summary>
    public static IReadOnlyList<LabelBlock> Blocks(LabelData d, PosLabelSettings s)
    {
        var k = s.FontScale;
        var big = s.Template == LabelTemplate.Warehouse ? 3.4 : 5.0;
        var list = new List<LabelBlock>();
        if (s.Template == LabelTemplate.Price && s.PriceTag.Promo && s.PriceTag.PromoText.Length > 0)
            list.Add(new LabelBlock(LabelBlockKind.Mark, s.PriceTag.PromoText, 2.6 * k, true));
        if (d.Category is { Length: > 0 } c) list.Add(new LabelBlock(LabelBlockKind.FamilyHeader, c, 2.2 * k, false));
        if (d.Name.Length > 0) list.Add(new LabelBlock(LabelBlockKind.Name, d.Name, 3.2 * k, true));
        if (d.Price is { } p)
            list.Add(new LabelBlock(LabelBlockKind.Prices, p, big * k, true) { Per = d.Weight is null ? d.Unit : null });
        if (d.Weight is { } w) list.Add(new LabelBlock(LabelBlockKind.Weight, w, 2.4 * k, false));
        if (d.Code is { } code)
            list.Add(new LabelBlock(LabelBlockKind.Bar, code, 2.2 * k, false) { Hri = d.CodeText is not null });
        if (s.Fields.Qr && d.Code is { } q) list.Add(new LabelBlock(LabelBlockKind.Qr, q, 12 * k, false));
        if (s.Template == LabelTemplate.Shelf && s.PriceTag.StoreName.Length > 0)
            list.Add(new LabelBlock(LabelBlockKind.Shelf, s.PriceTag.StoreName, 2.0 * k, false));
        return list;
    }

    /// <summary>Каждая этикетка столько раз, сколько копий (не меньше одной).</summary>
    public static IReadOnlyList<LabelData> Expand(IEnumerable<(LabelData Label, int Copies)> labels) =>
        labels.SelectMany(x => Enumerable.Repeat(x.Label, Math.Max(1, x.Copies))).ToList();

    /// <summary>Этикетка документом для термопринтера: ширина в символах по ширине этикетки (8 точек на мм, знак —
    /// 12 точек), блоки строками, код — строкой кода с символикой.</summary>
    public static PrintDocument ThermalDocument(LabelData d, PosLabelSettings s)
    {
        var cols = Math.Max(16, (int)(s.WidthMm * 8 / 12));
        var lines = new List<PrintLine>();
        foreach (var b in Blocks(d, s))
        {
            lines.Add(b.Kind switch
            {
                LabelBlockKind.Bar => new PrintLine
                {
                    Type = "barcode", Code = d.CodeText ?? b.Text, Align = "center",
                    Symbology = LabelWire.Wire(d.CodeSymbology == Symbology.Auto ? Symbology.Code128 : d.CodeSymbology),
                },
                LabelBlockKind.Qr => new PrintLine { Type = "qr", Code = b.Text, Align = "center" },
                LabelBlockKind.Prices => PrintLine.Of(b.Text + (b.Per is { } per ? " / " + per : ""), "center", true) with { Size = 2 },
                _ => PrintLine.Of(b.Text, "center", b.Bold),
            });
        }
        return new PrintDocument(cols, lines);
    }
}
