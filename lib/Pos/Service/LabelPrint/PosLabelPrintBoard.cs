using Garvora.Orders.Taking;

namespace Garvora.Pos.Service.LabelPrint;

/// <summary>Что печатать по строкам чека: у весовой строки — её вес и сумма, у штучной — цена товара.</summary>
public static class PosLabelPricing
{
    /// <summary>Строки чека, у которых есть товар для этикетки, с данными для неё.</summary>
    public static IReadOnlyList<(TicketLine Line, PosLabelInput Input)> ForLines(IEnumerable<TicketLine> lines,
        IReadOnlyList<LabelProduct> products)
    {
        var byId = products.ToDictionary(p => p.Id, StringComparer.Ordinal);
        return lines.Where(l => byId.ContainsKey(l.ItemId))
            .Select(l => (l, byId[l.ItemId] is var p && p.ByWeight && l.SoldByWeight
                ? new PosLabelInput(p, l.Quantity, l.LineTotal)
                : new PosLabelInput(p, null, null)))
            .ToList();
    }
}

/// <summary>План печати окна этикеток: копии по товарам, задания по строкам.</summary>
public static class PosLabelPrintBoard
{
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

    /// <summary>Задания печати: строка за строкой, исключённые товары и товары с 0 копий пропускаются. Весовая строка —
    /// отдельная этикетка со своим весом; копии — по товару, умноженные на копии шаблона.</summary>
    public static IReadOnlyList<LabelJob> PlannedJobs(PosLabelSettings settings,
        IReadOnlyList<(TicketLine Line, PosLabelInput Input)> pricing, IReadOnlyDictionary<string, int> copies,
        ISet<string> excluded, string? symbol, DateTime now) =>
        pricing.Where(x => !excluded.Contains(x.Input.Product.Id))
            .Select(x => new LabelJob(x.Input.Product, x.Line, PosLabelData.Build(x.Input, settings, symbol, now),
                CopyCount(copies, x.Input.Product.Id) * Math.Max(1, settings.Copies)))
            .Where(j => j.Copies > 0)
            .ToList();
}
