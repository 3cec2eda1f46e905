using System.Globalization;
using Garvora.Print.Label;

namespace Garvora.Pos.Service.LabelPrint;

/// <summary>Вид этикетки: складская (название и код), ценник, полочный ценник.</summary>
public enum LabelTemplate { Warehouse, Price, Shelf }

/// <summary>Куда печатать: лист (A4/Letter, сеткой) или термопринтер этикеток (рулон).</summary>
public enum LabelOutput { Sheet, Thermal }

/// <summary>Штрихкод этикетки; Auto — EAN-13 для кода из 12–13 цифр, иначе CODE128.</summary>
public enum Symbology { Auto, Code128, Ean13, Ean8, UpcA }

/// <summary>Размер этикетки: на листе (Cols×Rows на странице) или на рулоне (1×1).</summary>
public sealed record LabelSizePreset(string Id, string Label, double WidthMm, double HeightMm, int Cols, int Rows);

/// <summary>Размеры, которые предлагает окно печати.</summary>
public static class PosLabelPresets
{
    public static readonly IReadOnlyList<LabelSizePreset> PriceTag =
    [
        new("a4-3x8", "70×37", 70, 37, 3, 8),
        new("a4-4x10", "52.5×29.7", 52.5, 29.7, 4, 10),
        new("a4-2x7", "105×42", 105, 42, 2, 7),
    ];

    public static readonly IReadOnlyList<LabelSizePreset> Roll =
    [
        new("roll-58x40", "58×40", 58, 40, 1, 1),
        new("roll-58x30", "58×30", 58, 30, 1, 1),
        new("roll-40x25", "40×25", 40, 25, 1, 1),
        new("custom", "…", 58, 40, 1, 1),
    ];

    public static LabelSizePreset? Of(string id) => PriceTag.Concat(Roll).FirstOrDefault(p => p.Id == id);
}

/// <summary>Оформление ценника: акция и её текст, цена за единицу (кг/100 г/л), название магазина, линии реза.</summary>
public sealed record PriceTagStyle(bool Promo, string PromoText, bool UnitPrice, string StoreName, bool CutLines);

/// <summary>Шаблон этикеток точки: вид, вывод, размер, поля, штрихкод, масштаб шрифта, копии.</summary>
public sealed partial record PosLabelSettings
{
    public LabelTemplate Template { get; init; } = LabelTemplate.Price;
    public LabelOutput Output { get; init; } = LabelOutput.Thermal;
    public string SizePreset { get; init; } = "roll-58x40";
    public double WidthMm { get; init; } = 58;
    public double HeightMm { get; init; } = 40;
    public string PageSize { get; init; } = "A4";
    public int Cols { get; init; } = 3;
    public int Rows { get; init; } = 8;
    public double MarginMm { get; init; } = 8;
    public double GutterMm { get; init; } = 2;
    public LabelFields Fields { get; init; } = new(true, false, true, false, false, false, false, false);
    public Symbology Symbology { get; init; } = Symbology.Auto;
    /// <summary>Товару без своего штрихкода — внутренний (префикс 2); весовому — с весом и ценой в коде.</summary>
    public bool AutoInternalBarcode { get; init; } = true;
    public double FontScale { get; init; } = 1.0;
    public PriceTagStyle PriceTag { get; init; } = new(false, "", false, "", false);
    public int Copies { get; init; } = 1;
}

/// <summary>Сохранённое о этикетках точки: шаблон и что по какой цене уже напечатано (по области).</summary>
public sealed record PosLabelSettingsDoc(
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, double>> Printed, PosLabelSettings? Settings);

/// <summary>Правила шаблона этикеток.</summary>
public static class PosLabelSettingsRules
{
    /// <summary>Ключ области (точки) для учёта напечатанного; без точки — общая.</summary>
    public static string ScopeKey(string? locationId) => string.IsNullOrWhiteSpace(locationId) ? "default" : "loc:" + locationId;

    /// <summary>Сколько этикеток входит на страницу: столбцы и строки, которые помещаются с полями и зазором, и их
    /// произведение (не больше заданной сетки).</summary>
    public static (int Cols, int Rows, int PerSheet) SheetCapacity(PosLabelSettings s)
    {
        var (pw, ph) = s.PageSize == "Letter" ? (215.9, 279.4) : (210.0, 297.0);
        static int Fit(double page, double margin, double cell, double gap) =>
            cell <= 0 ? 0 : Math.Max(0, (int)Math.Floor((page - 2 * margin + gap) / (cell + gap) + 1e-9));
        var cols = Math.Min(s.Cols, Fit(pw, s.MarginMm, s.WidthMm, s.GutterMm));
        var rows = Math.Min(s.Rows, Fit(ph, s.MarginMm, s.HeightMm, s.GutterMm));
        return (cols, rows, cols * rows);
    }
}

/// <summary>Имена значений на проводе (в JSON и в id элементов).</summary>
public static class LabelWire
{
    public static string Wire(Symbology s) => s switch
    {
        Symbology.Code128 => "code128",
        Symbology.Ean13 => "ean13",
        Symbology.Ean8 => "ean8",
        Symbology.UpcA => "upca",
        _ => "auto",
    };

    internal static Symbology SymbologyOf(string? wire) =>
        Enum.GetValues<Symbology>().FirstOrDefault(s => Wire(s) == wire, Symbology.Auto);

    internal static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}
