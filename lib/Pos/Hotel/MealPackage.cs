using System.Text.Json.Nodes;
using Garvora.Orders.Taking;
using Garvora.Pos.Service.Parcels;

namespace Garvora.Pos.Hotel;

/// <summary>Строка чека, которую может покрыть пакет питания: id, название, количество, сумма, покрывается ли.</summary>
public sealed record MealLine(string LineId, string Name, double Quantity, double Gross, bool Eligible);

/// <summary>Приём пищи в пакете гостя на день: сколько персон положено (0 — без предела) и сколько уже взято.</summary>
public sealed record MealSlot(string Meal, int Limit, int Used);

/// <summary>Пакет питания счёта гостя на день: приёмы пищи.</summary>
public sealed record MealPackageInfo(IReadOnlyList<MealSlot> Meals);

/// <summary>Пакеты питания счетов точки на день (день — yyyy-MM-dd).</summary>
public sealed record MealPackages(string Day, IReadOnlyDictionary<string, MealPackageInfo> ByFolio);

/// <summary>Что чек уже списал по пакету своего счёта: приём пищи и персоны (при повторном списании возвращаются в остаток).</summary>
public sealed record MealStamp(string Meal, int Covers);

/// <summary>Выбор пакета при начислении: приём пищи, персоны, день, строки чека, которые он покрывает.</summary>
public sealed record MealChoice(string Meal, int Covers, string Day, IReadOnlyList<string> LineIds);

/// <summary>Правила пакета питания: разбор ответа облака, строки чека, остаток на счёт, приём пищи по часу, персоны.</summary>
public static class MealPackage
{
    /// <summary>Пакеты дня из ответа облака: {"day", "folios": {id: {"meals": [{"meal","limit","used"}]}}}; нет ответа — null.</summary>
    public static MealPackages? Unpack(JsonObject? json)
    {
        if (json?["folios"] is not JsonObject folios) return null;
        return new MealPackages((string?)json["day"] ?? "", folios.Where(kv => kv.Value is JsonObject)
            .ToDictionary(kv => kv.Key, kv => new MealPackageInfo((kv.Value!["meals"]?.AsArray() ?? []).OfType<JsonObject>()
                .Select(m => new MealSlot((string?)m["meal"] ?? "", (int?)m["limit"] ?? 0, (int?)m["used"] ?? 0)).ToList())));
    }

    /// <summary>Строки чека для пакета (сопутствующие и пустые — нет); eligible — id товаров, которые пакет покрывает (null — все).</summary>
    public static IReadOnlyList<MealLine> LinesOf(IEnumerable<TicketLine> lines, IReadOnlySet<string>? eligible) =>
        lines.Where(l => !l.IsCompanion && l.Quantity > 0)
            .Select(l => new MealLine(l.LineId, l.Name, l.Quantity, l.LineTotal, eligible is null || eligible.Contains(l.ItemId)))
            .ToList();

    public static IReadOnlyList<MealLine> EligibleLines(IReadOnlyList<MealLine> lines) => lines.Where(l => l.Eligible).ToList();

    /// <summary>Что ляжет на счёт: сумма чека без выбранных строк пакета, не меньше нуля.</summary>
    public static double Rest(double amount, IReadOnlyList<MealLine> lines, IReadOnlySet<string> chosen) =>
        Math.Max(0, Math.Round(amount - lines.Where(l => l.Eligible && chosen.Contains(l.LineId)).Sum(l => l.Gross), 2, MidpointRounding.AwayFromZero));

    public static string Label(PosPaymentCommandsTexts t, string meal) => meal switch
    {
        "breakfast" => t.MealBreakfast,
        "lunch" => t.MealLunch,
        "dinner" => t.MealDinner,
        _ => meal,
    };

    public static string RowNote(PosPaymentCommandsTexts t, MealPackageInfo info) =>
        t.MealPackageNote.Replace("{meals}", string.Join(", ", info.Meals.Select(m => Label(t, m.Meal)
            + (m.Limit > 0 ? $" {Math.Max(0, m.Limit - m.Used)}/{m.Limit}" : ""))), StringComparison.Ordinal);

    /// <summary>Сколько персон ещё можно (с возвратом того, что этот чек уже списал); null — без предела.</summary>
    public static int? SlotLeft(MealSlot slot, MealStamp? own) =>
        slot.Limit <= 0 ? null : Math.Max(0, slot.Limit - slot.Used + (own?.Meal == slot.Meal ? own.Covers : 0));

    /// <summary>У пакета есть приём пищи, где ещё можно списать.</summary>
    public static bool Open(MealPackageInfo? info, MealStamp? own) => info?.Meals.Any(s => SlotLeft(s, own) is null or > 0) == true;

    /// <summary>Приём пищи по часу (завтрак до 11, обед до 16, потом ужин), если он открыт; иначе первый открытый.</summary>
    public static MealSlot? DefaultSlot(MealPackageInfo pkg, int hour, MealStamp? own)
    {
        var meal = hour < 11 ? "breakfast" : hour < 16 ? "lunch" : "dinner";
        var open = pkg.Meals.Where(s => SlotLeft(s, own) is null or > 0).ToList();
        return open.FirstOrDefault(s => s.Meal == meal) ?? open.FirstOrDefault();
    }

    /// <summary>Персон по умолчанию: гостей чека, но не больше оставшегося; не меньше одной.</summary>
    public static int DefaultCovers(int? left, int guests) => Math.Max(1, left is { } l ? Math.Min(l, Math.Max(1, guests)) : Math.Max(1, guests));
}
