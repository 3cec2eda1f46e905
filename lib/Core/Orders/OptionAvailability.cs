/*
 * Decides which menu options are unavailable right now because of a stop time, and skips them when
 * choosing defaults. It builds keys for variants, add-ons and modifiers, and lists the chosen
 * options that are stopped. It also gives the badge and warning texts for the screen. All checks
 * compare against a time passed in by the caller, not the clock.
 */
using Garvora.Orders.Hall;

namespace Garvora.Core.Orders;

/// <summary>
/// Доступность вариантов, добавок и модификаторов: опция остановлена, пока не прошло её время остановки.
/// Выбор по умолчанию обходит остановленные опции.
/// </summary>
public static class OptionAvailability
{
    /// <summary>
    /// An option whose stop time is null is never stopped. The comparison is strict, so a stop time
    /// equal to now already counts as available.
    /// </summary>
    public static bool Stopped(CdnOption option, DateTimeOffset now) => option.StoppedUntil is { } until && until > now;

    /// <summary>
    /// The "v-", "a-" and "m-" prefixes keep keys of different kinds from colliding when the ids
    /// are the same.
    /// </summary>
    public static string VariantKey(string groupId, string variantId) => "v-" + groupId + "-" + variantId;
    public static string AddonKey(string addonId) => "a-" + addonId;
    public static string ModifierKey(string groupId, string optionId) => "m-" + groupId + "-" + optionId;

    /// <summary>Первый доступный вариант каждой группы; группа, где всё остановлено, пропускается.</summary>
    public static IEnumerable<(string GroupId, string VariantId)> DefaultVariants(CdnMenuItem item, DateTimeOffset now)
    {
        foreach (var g in item.VariantGroups)
        {
            // A group whose variants are all stopped yields nothing, so it has no default.
            if (g.Variants.FirstOrDefault(v => !Stopped(v, now)) is { } v)
                yield return (g.Id, v.Id);
        }
    }

    /// <summary>Опции по умолчанию, кроме остановленных.</summary>
    public static IEnumerable<(string GroupId, IReadOnlyList<string> Ids)> DefaultModifiers(
        IReadOnlyList<CdnModifierGroup> groups, DateTimeOffset now)
    {
        foreach (var g in groups)
        {
            var ids = g.Options.Where(o => o.Default && !Stopped(o, now)).Select(o => o.Id).ToList();
            if (ids.Count > 0) yield return (g.Id, ids);
        }
    }

    /// <summary>Названия выбранных, но остановленных опций, в порядке: варианты, добавки, модификаторы.
    /// Модификатор с приставкой «no» не считается.</summary>
    public static IReadOnlyList<string> StoppedChoices(CdnMenuItem item,
        IReadOnlyDictionary<string, string> variants, IReadOnlyList<string> addons,
        IReadOnlyDictionary<string, IReadOnlyList<string>> modifiers, IReadOnlyDictionary<string, string> prefixes,
        DateTimeOffset now)
    {
        var names = new List<string>();
        foreach (var (g, v) in variants)
        {
            // A group or variant id not found in the item is skipped instead of failing.
            if (item.VariantGroups.FirstOrDefault(x => x.Id == g)?.Variants.FirstOrDefault(x => x.Id == v) is { } opt && Stopped(opt, now))
                names.Add(opt.Name);
        }
        foreach (var id in addons)
        {
            if (item.Addons.FirstOrDefault(a => a.Id == id) is { } a && Stopped(a, now)) names.Add(a.Name);
        }
        // Modifiers are walked in the item's group order, not in the order of the dictionary.
        foreach (var g in item.Modifiers)
        {
            foreach (var id in modifiers.GetValueOrDefault(g.Id) ?? [])
            {
                // An option marked "no" is being left out, so its stop does not matter.
                if (prefixes.GetValueOrDefault(ModifierGroups.Key(g.Id, id)) == "no") continue;
                if (g.Options.FirstOrDefault(o => o.Id == id) is { } o && Stopped(o, now)) names.Add(o.Name);
            }
        }
        return names;
    }

    public static string Badge(string locale) => En(locale) ? "stopped" : "в стопе";

    public static string Warning(IReadOnlyList<string> stopped, string locale) =>
        (En(locale) ? "Not available now: " : "Сейчас нет: ") + string.Join(", ", stopped);

    /// <summary>
    /// A null locale or any locale not starting with "en" gets the Russian texts.
    /// </summary>
    private static bool En(string? locale) => locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true;
}
