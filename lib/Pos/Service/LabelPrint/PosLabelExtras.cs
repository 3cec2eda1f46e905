using System.Globalization;
using Garvora.Orders.Hall;

namespace Garvora.Pos.Service.LabelPrint;

/// <summary>Платная добавка меню (id, имя, цена), которая печатается на этикетке вместе с товаром.</summary>
public sealed record PaidModifier(string Id, string Name, double Price);

/// <summary>Набор добавок раскладки экрана: id и id добавок меню.</summary>
public sealed record TakingLayoutPreset(string Id, IReadOnlyList<string> ItemIds);

/// <summary>Раскладка добавок на экране приёма: выбранные добавки и именованные наборы.</summary>
public sealed record TakingLayout(IReadOnlyList<PaidModifier> Items, IReadOnlyList<TakingLayoutPreset>? Presets);

public sealed partial record PosLabelSettings
{
    /// <summary>Набор добавок, которые печатаются на этикетках (id набора раскладки); null — без добавок.</summary>
    public string? Preset { get; init; }

    /// <summary>Шаблон, как он сохраняется в файле этикеток точки.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public PosLabelSettings Settings => this;
}

public sealed partial record PosLabelContext
{
    /// <param name="modLine">Строка добавки на этикетке.</param>
    /// <param name="nameFor">Имя добавки по меню точки.</param>
    /// <param name="priceFor">Цена добавки по меню точки.</param>
    /// <param name="storeName">Имя магазина на ценнике; null — из шаблона.</param>
    public PosLabelContext(string? symbol, string? locale, Func<PaidModifier, string> modLine, Func<PaidModifier, string> nameFor,
        Func<PaidModifier, double> priceFor, string? storeName, PriceTagWords words)
        : this(symbol, locale, words)
    {
        ModLine = modLine;
        NameFor = nameFor;
        PriceFor = priceFor;
        StoreName = storeName;
    }

    public Func<PaidModifier, string> ModLine { get; } = m => m.Name;
    public Func<PaidModifier, string> NameFor { get; } = m => m.Name;
    public Func<PaidModifier, double> PriceFor { get; } = m => m.Price;
    public string? StoreName { get; }
}

/// <summary>Добавки из меню точки по id: имя и цена, как их знает меню сейчас.</summary>
public static class PosModifierResolution
{
    private static CdnOption? Find(IReadOnlyList<CdnCategory> categories, string id) =>
        categories.SelectMany(c => c.Items).SelectMany(i => i.Addons.Cast<CdnOption>().Concat(i.VariantGroups.SelectMany(g => g.Variants)))
            .FirstOrDefault(o => o.Id == id);

    public static string NameFor(IReadOnlyList<CdnCategory> categories, PaidModifier m) => Find(categories, m.Id)?.Name ?? m.Name;

    public static double PriceFor(IReadOnlyList<CdnCategory> categories, PaidModifier m) => Find(categories, m.Id)?.Price ?? m.Price;
}

/// <summary>Строки раскладки из id добавок меню.</summary>
public static class PosLayoutEditRows
{
    /// <summary>Добавки меню с этими id (по порядку id); неизвестные id пропускаются.</summary>
    public static List<PaidModifier> ResolvedFromItems(IReadOnlyList<string> ids, IReadOnlyList<CdnCategory> categories)
    {
        var known = categories.SelectMany(c => c.Items).SelectMany(i => i.Addons.Cast<CdnOption>().Concat(i.VariantGroups.SelectMany(g => g.Variants)))
            .GroupBy(o => o.Id, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        return ids.Where(known.ContainsKey).Select(id => new PaidModifier(id, known[id].Name, known[id].Price)).ToList();
    }
}

public static partial class PosLabelPrintBoard
{
    /// <summary>Добавки на этикетках без наборов: выбранные в раскладке, если шаблон их печатает; иначе нет.</summary>
    public static List<PaidModifier>? ExtrasFor(PosLabelSettings settings, TakingLayout? layout) =>
        string.IsNullOrEmpty(settings.Preset) || layout is null ? null : layout.Items.ToList();

    /// <summary>Добавки набора шаблона (<see cref="PosLabelSettings.Preset"/>) из меню; набора нет — выбранные в раскладке.</summary>
    public static List<PaidModifier>? ExtrasFor(PosLabelSettings settings, Func<IReadOnlyList<string>, List<PaidModifier>> resolve,
        TakingLayout? layout, IReadOnlyList<TakingLayoutPreset> presets) =>
        presets.FirstOrDefault(p => p.Id == settings.Preset) is { } preset ? resolve(preset.ItemIds) : ExtrasFor(settings, layout);

    /// <summary>Образец этикетки с добавками: строки добавок под именем, цена — с их ценой (по меню точки).</summary>
    public static LabelJob Preview(LabelJob job, PosLabelSettings settings, PosLabelContext ctx, List<PaidModifier>? extras)
    {
        if (extras is not { Count: > 0 }) return job;
        var name = string.Join("\n", new[] { job.Data.Name }.Concat(extras.Select(ctx.ModLine)));
        var price = job.Product.Price is { } p
            ? (p + extras.Sum(ctx.PriceFor)).ToString("0.00", CultureInfo.InvariantCulture) + (ctx.Symbol is { } s ? " " + s : "")
            : job.Data.Price;
        return job with { Data = job.Data with { Name = name, Price = price } };
    }

    /// <summary>Добавки меняют цену и следующих этикеток (не только образца).</summary>
    public static bool ShiftsLaterJobs(PosLabelSettings? settings, LabelJob? preview, List<PaidModifier>? extras) =>
        settings is not null && preview is not null && extras is { Count: > 0 } && extras.Any(e => e.Price != 0);
}

/// <summary>Сообщения окна этикеток об образце.</summary>
public static class PosLabelPreview
{
    /// <summary>Добавки прибавляются к цене всех этикеток: сколько; иначе null.</summary>
    public static string? Message(PosLabelSettings? settings, TakingLayout? layout, bool shifts, Func<double, string, string> price,
        string? symbol, PosLabelPrintTexts t) =>
        !shifts || settings is null || layout is null ? null
        : t.ExtrasShift.Replace("{sum}", price(layout.Items.Sum(i => i.Price), symbol ?? ""), StringComparison.Ordinal);

    /// <summary>Образец нельзя напечатать (0 копий): почему; иначе null.</summary>
    public static string? StopMessage(LabelJob? preview, PosLabelPrintTexts t) =>
        preview is { Copies: <= 0 } ? "0 " + t.LabelsCount : null;
}
