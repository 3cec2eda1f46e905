using Garvora.Orders.Hall;

namespace Garvora.Core.Orders;

/// <summary>
/// Правила групп модификаторов: границы выбора, приставки и цена выбранного.
/// Выбор — id опций по id группы; приставки — код по ключу <see cref="Key"/> (группа, опция).
/// </summary>
public static class ModifierGroups
{
    /// <summary>Приставка к опции и во сколько раз она меняет цену опции.</summary>
    public sealed record PrefixRule(string Code, double Multiplier);

    /// <summary>Сколько опций группы можно выбрать; Max null — без потолка.</summary>
    public readonly record struct Bounds(int Min, int? Max);

    private static readonly IReadOnlyDictionary<string, double> Multipliers = new Dictionary<string, double>(StringComparer.Ordinal)
    {
        ["extra"] = 2,
        ["light"] = 1,
        ["no"] = 0,
    };

    public static string Key(string groupId, string optionId) => groupId + ":" + optionId;

    public static Bounds BoundsOf(CdnModifierGroup g) =>
        new(Math.Max(0, g.Min), g.Max > 0 ? Math.Max(g.Max, g.Min) : null);

    public static int FreeCount(CdnModifierGroup g) => Math.Max(0, g.Free);

    /// <summary>Приставки, которые группа разрешает, в порядке группы; неизвестный код пропускается.</summary>
    public static IReadOnlyList<PrefixRule> PrefixRules(CdnModifierGroup g) =>
        g.Prefixes.Where(Multipliers.ContainsKey).Select(c => new PrefixRule(c, Multipliers[c])).ToList();

    /// <summary>Выбор группы после нажатия на опцию. При потолке 1 опция заменяет выбранную; уже выбранная снимается;
    /// новая не добавляется, когда засчитанных (без «no») уже столько, сколько позволяет потолок.</summary>
    public static IReadOnlyList<string> Toggle(CdnModifierGroup g, IReadOnlyList<string> picked, string optionId,
        IReadOnlyDictionary<string, string> prefixes)
    {
        var bounds = BoundsOf(g);
        if (picked.Contains(optionId))
            return bounds.Max == 1 && bounds.Min >= 1 ? picked : picked.Where(id => id != optionId).ToList();
        if (bounds.Max == 1)
            return [optionId];
        var counted = picked.Count(id => prefixes.GetValueOrDefault(Key(g.Id, id)) != "no");
        if (bounds.Max is { } max && counted >= max)
            return picked;
        return [.. picked, optionId];
    }

    /// <summary>Та же приставка снимается, другая заменяет прежнюю.</summary>
    public static IReadOnlyDictionary<string, string> TogglePrefix(IReadOnlyDictionary<string, string> prefixes,
        string groupId, string optionId, string code)
    {
        var next = new Dictionary<string, string>(prefixes, StringComparer.Ordinal);
        var key = Key(groupId, optionId);
        if (next.GetValueOrDefault(key) == code) next.Remove(key);
        else next[key] = code;
        return next;
    }

    /// <summary>Группы, выбор которых нарушает их границы (id групп). Опция с «no» в счёт не идёт.</summary>
    public static IReadOnlyList<string> Validate(IReadOnlyList<CdnModifierGroup> groups,
        IReadOnlyDictionary<string, IReadOnlyList<string>> picked, IReadOnlyDictionary<string, string> prefixes)
    {
        var bad = new List<string>();
        foreach (var g in groups.Where(g => g.Options.Count > 0))
        {
            var ids = picked.GetValueOrDefault(g.Id) ?? [];
            var n = ids.Count(id => prefixes.GetValueOrDefault(Key(g.Id, id)) != "no");
            var b = BoundsOf(g);
            if (n < b.Min || (b.Max is { } max && n > max)) bad.Add(g.Id);
        }
        return bad;
    }

    /// <summary>Цена выбранных модификаторов за единицу товара: цена опции × множитель её приставки;
    /// первые <see cref="FreeCount"/> засчитанных опций группы (в порядке выбора) бесплатны.
    /// Опции, которых нет в группе, стоят 0.</summary>
    public static double Price(IReadOnlyList<CdnModifierGroup> groups,
        IReadOnlyDictionary<string, IReadOnlyList<string>> picked, IReadOnlyDictionary<string, string> prefixes)
    {
        double sum = 0;
        foreach (var g in groups)
        {
            var free = FreeCount(g);
            foreach (var id in picked.GetValueOrDefault(g.Id) ?? [])
            {
                var option = g.Options.FirstOrDefault(o => o.Id == id);
                if (option is null) continue;
                var multiplier = prefixes.GetValueOrDefault(Key(g.Id, id)) is { } code
                    ? Multipliers.GetValueOrDefault(code, 1) : 1;
                if (multiplier == 0) continue;
                if (free > 0) { free--; continue; }
                sum += option.Price * multiplier;
            }
        }
        return sum;
    }

    /// <summary>Выбор без пустых групп.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> Compact(
        IReadOnlyDictionary<string, IReadOnlyList<string>> picked) =>
        picked.Where(kv => kv.Value.Count > 0).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);

    /// <summary>Приставки только выбранных опций групп, которые их разрешают.</summary>
    public static IReadOnlyDictionary<string, string> CompactPrefixes(IReadOnlyList<CdnModifierGroup> groups,
        IReadOnlyDictionary<string, IReadOnlyList<string>> picked, IReadOnlyDictionary<string, string> prefixes)
    {
        var kept = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var g in groups)
        {
            var allowed = PrefixRules(g).Select(r => r.Code).ToHashSet(StringComparer.Ordinal);
            foreach (var id in picked.GetValueOrDefault(g.Id) ?? [])
            {
                if (prefixes.GetValueOrDefault(Key(g.Id, id)) is { } code && allowed.Contains(code))
                    kept[Key(g.Id, id)] = code;
            }
        }
        return kept;
    }

    /// <summary>Опции, выбранные по умолчанию, по группам (группы без таких опций пропускаются).</summary>
    public static IEnumerable<(string GroupId, IReadOnlyList<string> Selected)> Defaults(IReadOnlyList<CdnModifierGroup> groups) =>
        groups.Select(g => (g.Id, (IReadOnlyList<string>)g.Options.Where(o => o.Default).Select(o => o.Id).ToList()))
            .Where(x => x.Item2.Count > 0);
}
