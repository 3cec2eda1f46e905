using System.Globalization;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Print.Label;

namespace Garvora.Pos.Service.LabelPrint;

/// <summary>Товар для этикетки (из меню точки): цена за единицу, весовой ли, свой штрихкод, код на кассе, категория.</summary>
public sealed record LabelProduct(string Id, string Name, double? Price, string Unit, bool ByWeight, string? Barcode,
    string? PosCode, string? Category)
{
    public string DisplayName(string? locale) => Name;

    internal static LabelProduct Of(CdnMenuItem item, CdnCategory? category) =>
        new(item.Id, item.Name, item.Price, item.Unit ?? (item.SoldByWeight == true ? "kg" : "pcs"), item.SoldByWeight == true,
            string.IsNullOrWhiteSpace(item.Barcode) ? null : item.Barcode.Trim(), item.PosCode, category?.Name);
}

/// <summary>Этикетка к печати: товар, вес взвешенной строки (кг), сумма строки.</summary>
public sealed record PosLabelInput(LabelProduct Product, double? WeightKg, double? Amount);

/// <summary>Что печатается на одной этикетке: тексты и код (данные кода, его символика, текст под ним).</summary>
public sealed record LabelData(string Name, string? Price, string? Weight, string? Unit, string? Category, string? Code,
    Symbology CodeSymbology, string? CodeText);

/// <summary>Этикетка строки чека и сколько её копий.</summary>
public sealed record LabelJob(LabelProduct Product, TicketLine? Line, LabelData Data, int Copies)
{
    /// <summary>Шаблон, по которому задание построено (размер этикетки при печати); null — шаблон по умолчанию.</summary>
    public PosLabelSettings? Settings { get; init; }
}

/// <summary>Данные этикетки из товара и строки: цена, вес, штрихкод по шаблону.</summary>
public static class PosLabelData
{
    public static LabelData Build(PosLabelInput input, PosLabelSettings settings, string? symbol)
    {
        var p = input.Product;
        var f = settings.Fields;
        var money = (double v) => v.ToString("F2", CultureInfo.InvariantCulture) + (symbol is null ? "" : " " + symbol);
        // Весовой товар: цена этикетки — сумма за взвешенное, ниже — цена за единицу.
        var price = input.WeightKg is { } kg && p.ByWeight
            ? money(input.Amount ?? Math.Round(kg * (p.Price ?? 0), 2))
            : p.Price is { } unit ? money(unit) : null;
        var weight = input.WeightKg is { } w && p.ByWeight
            ? w.ToString("0.000", CultureInfo.InvariantCulture) + " kg × " + money(p.Price ?? 0) + "/kg" : null;
        var (code, sym, hri) = f.Barcode ? LabelCodes.For(p, input.WeightKg, input.Amount, settings) : (null, settings.Symbology, null);
        return new LabelData(f.Name ? p.DisplayName(null) : "", f.Price ? price : null, weight, f.Unit ? p.Unit : null,
            f.Category ? p.Category : null, code, sym, f.BarcodeText ? hri : null);
    }
}

/// <summary>Штрихкод этикетки. Свой код товара печатается, если подходит символике. Взвешенный товар получает
/// внутренний код с весом и суммой: в CODE128 (и Auto) — GS1-128 «(01) GTIN (3103) вес в граммах (3922) сумма в
/// копейках»; в EAN-13 — «2 2 PLU(5) граммы(5) контроль» (только вес). Товар без кода — внутренний EAN-13
/// «2 0 PLU(10) контроль», если включён <see cref="PosLabelSettings.AutoInternalBarcode"/>.</summary>
public static class LabelCodes
{
    /// <summary>Символ FNC1 в данных CODE128 (начало GS1-128).</summary>
    public const char Fnc1 = '\u00f1';

    public static (string? Code, Symbology Symbology, string? Text) For(LabelProduct p, double? weightKg, double? amount,
        PosLabelSettings s)
    {
        var own = p.Barcode is { } b && b.All(char.IsAsciiDigit) && b.Length == 13 && Check(b[..12]) == b[12] ? b : null;
        if (p.ByWeight && weightKg is { } kg && s.AutoInternalBarcode)
        {
            var grams = (long)Math.Round(kg * 1000);
            if (s.Symbology == Symbology.Ean13)
            {
                var body = "22" + Plu(p, 5) + Math.Min(grams, 99999).ToString("00000", CultureInfo.InvariantCulture);
                return (body + Check(body), Symbology.Ean13, body + Check(body));
            }
            var gtin = "0" + (own ?? Internal(p));
            var minor = (long)Math.Round((amount ?? Math.Round(kg * (p.Price ?? 0), 2)) * 100);
            var w = Math.Min(grams, 999999).ToString("000000", CultureInfo.InvariantCulture);
            var m = minor.ToString(CultureInfo.InvariantCulture);
            return (Fnc1 + "01" + gtin + "3103" + w + "3922" + m, Symbology.Code128, $"(01){gtin}(3103){w}(3922){m}");
        }
        var code = p.Barcode ?? (s.AutoInternalBarcode ? Internal(p) : null);
        if (code is null) return (null, s.Symbology, null);
        var fits = s.Symbology switch
        {
            Symbology.Ean13 => code.Length == 13 && code.All(char.IsAsciiDigit),
            Symbology.Ean8 => code.Length == 8 && code.All(char.IsAsciiDigit),
            Symbology.UpcA => code.Length == 12 && code.All(char.IsAsciiDigit),
            _ => true,
        };
        var sym = !fits ? Symbology.Code128
            : s.Symbology == Symbology.Auto ? (code.Length == 13 && code.All(char.IsAsciiDigit) ? Symbology.Ean13 : Symbology.Code128)
            : s.Symbology;
        return (code, sym, code);
    }

    /// <summary>Внутренний EAN-13 товара: 2, 0, PLU из 10 цифр, контрольная.</summary>
    private static string Internal(LabelProduct p)
    {
        var body = "20" + Plu(p, 10);
        return body + Check(body);
    }

    /// <summary>PLU: цифры кода товара на кассе, иначе число из id (одно и то же для одного id).</summary>
    private static string Plu(LabelProduct p, int digits)
    {
        var mod = (long)Math.Pow(10, digits);
        long n;
        if (p.PosCode is { Length: > 0 } pc && pc.All(char.IsAsciiDigit) && pc.Length <= digits)
            n = long.Parse(pc, CultureInfo.InvariantCulture);
        else
        {
            ulong h = 14695981039346656037;
            foreach (var ch in p.Id) h = (h ^ ch) * 1099511628211;
            n = (long)(h % (ulong)mod);
        }
        return n.ToString(new string('0', digits), CultureInfo.InvariantCulture);
    }

    /// <summary>Контрольная цифра EAN/GTIN по цифрам без неё.</summary>
    public static char Check(string digits)
    {
        var sum = 0;
        for (var i = 0; i < digits.Length; i++)
        {
            var d = digits[digits.Length - 1 - i] - '0';
            sum += i % 2 == 0 ? d * 3 : d;
        }
        return (char)('0' + (10 - sum % 10) % 10);
    }
}
