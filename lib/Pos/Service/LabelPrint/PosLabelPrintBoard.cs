using System.Globalization;
using Garvora.Orders.Taking;

namespace Garvora.Pos.Service.LabelPrint;

/// <summary>Знак валюты на этикетке.</summary>
public static class LabelMoney
{
    public static string Symbol(string currency) => currency.ToUpperInvariant() switch
    {
        "RUB" => "₽",
        "USD" => "$",
        "EUR" => "€",
        "GBP" => "£",
        "GEL" => "₾",
        "KZT" => "₸",
        "UAH" => "₴",
        "AMD" => "֏",
        _ => currency,
    };
}

/// <summary>Цена товара на полке: цена меню точки. Цены, заданной вручную, и устаревшей в меню нет.</summary>
public sealed record ShelfPrice(LabelProduct Product)
{
    public double? Value => Product.Price;
    public bool IsOverride => false;
    public bool IsStale => false;
}

/// <summary>Сведения каталога для ценника: товар, его единица и цена за единицу продажи.</summary>
public sealed record PriceTagCatalogFacts(LabelProduct Product);

/// <summary>Слова цены за единицу: за кг, за 100 г, за литр.</summary>
public sealed record PriceTagWords(string PerKg, string Per100g, string PerL);

/// <summary>Контекст этикеток окна: знак валюты, язык, слова цены за единицу.</summary>
public sealed partial record PosLabelContext(string? Symbol, string? Locale, PriceTagWords Words)
{
    /// <summary>Ключ учёта напечатанного для строки: цена за единицу (у весовой — и вес). Новая цена — новый ключ,
    /// поэтому товар с изменившейся ценой снова «не напечатан».</summary>
    public string BucketKey(TicketLine? line) => line is null
        ? "item"
        : PriceKey(line.ItemPrice) + (line.SoldByWeight ? "@" + line.Quantity.ToString("0.000", CultureInfo.InvariantCulture) : "");

    internal static string PriceKey(double unitPrice) => unitPrice.ToString("0.00", CultureInfo.InvariantCulture);
}

/// <summary>Товары со своим сроком годности: им дата на общих этикетках не печатается.</summary>
public sealed record PosShelfLifeRules(IReadOnlyList<string> TrackedIds)
{
    public static readonly PosShelfLifeRules Off = new([]);

    public bool Tracked(LabelProduct p) => TrackedIds.Contains(p.Id, StringComparer.Ordinal);
}

/// <summary>Что печатать по строкам чека: у весовой строки — её вес и сумма, у штучной — цена товара.</summary>
public static class PosLabelPricing
{
    /// <summary>Строки чека, у которых есть товар для этикетки, с данными для неё.</summary>
    public static IReadOnlyList<(TicketLine Line, PosLabelInput Input)> ForLines(IEnumerable<TicketLine> lines,
        IReadOnlyDictionary<string, PriceTagCatalogFacts> facts) =>
        lines.Where(l => facts.ContainsKey(l.ItemId))
            .Select(l => (l, facts[l.ItemId].Product is var p && p.ByWeight && l.SoldByWeight
                ? new PosLabelInput(p, l.Quantity, l.LineTotal)
                : new PosLabelInput(p, null, null)))
            .ToList();
}

/// <summary>План печати окна этикеток: копии по товарам, задания по строкам, учёт напечатанного.</summary>
public static partial class PosLabelPrintBoard
{
    /// <summary>Сколько этикеток по ключу строки считается «уже напечатано».</summary>
    public const double MinimumSize = 1;

    /// <summary>Копий товара: заданное в окне, иначе одна.</summary>
    public static int CopyCount(IReadOnlyDictionary<string, int> copies, string productId) =>
        copies.TryGetValue(productId, out var c) ? c : 1;

    /// <summary>Копии в пределах 0–99.</summary>
    public static int Clamp(int copies) => Math.Clamp(copies, 0, 99);

    /// <summary>Набранное число копий; не число — одна.</summary>
    public static int ParseCopies(string? text) => int.TryParse(text?.Trim(), out var n) ? Clamp(n) : 1;

    /// <summary>Включает или исключает товар из печати.</summary>
    public static void Toggle(ISet<string> excluded, string productId)
    {
        if (!excluded.Remove(productId)) excluded.Add(productId);
    }

    /// <summary>Копии по товарам для печати: исключённые — 0; «только изменившиеся» — 0 у товара, этикетку которого по
    /// нынешней цене меню уже печатали. Учёт напечатанного хранится по точке (<see cref="PosLabelStore"/>),
    /// <paramref name="scope"/> — её ключ.</summary>
    public static IReadOnlyDictionary<string, int> BulkCopies(IReadOnlyDictionary<string, int> copies,
        IReadOnlyList<LabelProduct> products, bool onlyChanged, IReadOnlySet<string> excluded,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, double>> printed, string scope) =>
        products.ToDictionary(p => p.Id, p =>
            excluded.Contains(p.Id) || (onlyChanged && PrintedAtPrice(printed, p)) ? 0 : CopyCount(copies, p.Id),
            StringComparer.Ordinal);

    private static bool PrintedAtPrice(IReadOnlyDictionary<string, IReadOnlyDictionary<string, double>> printed, LabelProduct p) =>
        p.Price is { } price && printed.TryGetValue(p.Id, out var byLine)
        && byLine.Any(x => (x.Key == PosLabelContext.PriceKey(price) || x.Key.StartsWith(PosLabelContext.PriceKey(price) + "@", StringComparison.Ordinal))
                           && x.Value >= MinimumSize);

    /// <summary>Задания печати: строка за строкой, товары с 0 копий пропускаются. Весовая строка — своя этикетка со
    /// своим весом и суммой; копии — по товару, умноженные на копии шаблона.</summary>
    public static IReadOnlyList<LabelJob> PlannedJobs(PosLabelSettings settings,
        IReadOnlyList<(TicketLine Line, PosLabelInput Input)> pricing, IReadOnlyDictionary<string, int> copies) =>
        pricing.Select(x => new LabelJob(x.Input.Product, x.Line, PosLabelData.Build(x.Input, settings, null),
                CopyCount(copies, x.Input.Product.Id) * Math.Max(1, settings.Copies)) { Settings = settings })
            .Where(j => j.Copies > 0)
            .ToList();

    /// <summary>Запоминает напечатанное задание: по товару и ключу строки — сколько этикеток (учёт точки
    /// <paramref name="scope"/>).</summary>
    public static void Remember(IReadOnlyDictionary<string, IReadOnlyDictionary<string, double>> printed, LabelJob job,
        PosLabelContext ctx, string scope)
    {
        var all = (IDictionary<string, IReadOnlyDictionary<string, double>>)printed;
        var key = job.Product.Id;
        var byLine = all.TryGetValue(key, out var had) ? new Dictionary<string, double>(had) : new Dictionary<string, double>();
        var bucket = ctx.BucketKey(job.Line);
        byLine[bucket] = (byLine.TryGetValue(bucket, out var n) ? n : 0) + job.Copies;
        all[key] = byLine;
    }
}
