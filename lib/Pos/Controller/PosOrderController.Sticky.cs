using Garvora.Core.Orders;
using Garvora.Device;
using Garvora.Orders.Hall;
using Garvora.Pos.Catalog;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

/// <summary>
/// Липкий вариант: пока он взведён, товар с таким вариантом (по названию) берёт его сам — товар, где выбирать
/// больше нечего, сразу идёт в чек, остальные открывают окно опций с ним.
/// </summary>
public sealed partial class PosOrderController
{
    public StateCell<IReadOnlyList<PosStickyChoice>> Sticky { get; } = new([]);

    /// <summary>Последний взведённый набор: его можно взвести снова одним нажатием.</summary>
    public StateCell<IReadOnlyList<PosStickyChoice>> StickyLast { get; } = new([]);

    /// <summary>Названия вариантов меню точки, по одному на название, в порядке меню.</summary>
    public IReadOnlyList<PosStickyChoice> StickyChoices() =>
        (_menu?.Items ?? []).SelectMany(i => i.VariantGroups).SelectMany(g => g.Variants)
            .Select(v => new PosStickyChoice { Text = PosStickyVariant.Label(v.Name) })
            .Where(c => c.Key.Length > 0)
            .DistinctBy(c => c.Key)
            .ToList();

    public void ArmSticky(IReadOnlyList<PosStickyChoice> choices)
    {
        if (!PosStickyVariant.Valid(choices)) return;
        Sticky.Value = choices.ToList();
        StickyLast.Value = Sticky.Value;
    }

    public void ClearSticky() => Sticky.Value = [];

    /// <summary>Взводит вариант меню по ключу; false — такого нет.</summary>
    public bool PickStickyVariant(string key)
    {
        if (StickyChoices().FirstOrDefault(c => c.Key == key) is not { } c) return false;
        ArmSticky([c]);
        return true;
    }

    /// <summary>Нажатие на саму кнопку липкого варианта: взведённый снимается, иначе взводится последний,
    /// а без последнего открывается выбор.</summary>
    public PosChoicePresetAction StickyPrimaryTap()
    {
        if (Sticky.Value.Count > 0)
        {
            ClearSticky();
            return PosChoicePresetAction.Disarm;
        }
        if (StickyLast.Value.Count > 0)
        {
            ArmSticky(StickyLast.Value);
            return PosChoicePresetAction.Arm;
        }
        return PosChoicePresetAction.Dispatch;
    }

    /// <summary>Варианты товара, совпавшие с липким набором (группа → вариант).</summary>
    private Dictionary<string, string> StickyVariantsOf(CdnMenuItem item)
    {
        var picked = new Dictionary<string, string>(StringComparer.Ordinal);
        if (Sticky.Value.Count == 0) return picked;
        var now = DateTimeOffset.UtcNow;
        foreach (var g in item.VariantGroups)
        {
            var match = g.Variants.FirstOrDefault(v => !OptionAvailability.Stopped(v, now)
                && Sticky.Value.Any(c => c.Key == PosStickyVariant.Label(v.Name).ToLowerInvariant()));
            if (match is not null) picked[g.Id] = match.Id;
        }
        return picked;
    }
}
