using Garvora.Orders.Hall;
using Garvora.Orders.Logic;
using Garvora.Orders.Taking;

namespace Garvora.Pos.Taking;

/// <summary>
/// «Повторить раунд»: строки, уже отправленные на кухню по заказу на экране, ещё раз в новый чек. Весовые и
/// маркированные строки не повторяются, строки с вариантом или модификатором, которого больше нет, и товары вне
/// меню или в стопе — тоже; они показываются с причиной.
/// </summary>
public static class PosRepeatRound
{
    public enum StateKind
    {
        Repeatable,
        /// <summary>У заказа нет отправленных строк.</summary>
        NotSentToKitchen,
        /// <summary>Всё отправленное повторить нельзя.</summary>
        NothingToCopy,
    }

    public enum SkipReason
    {
        QtyScaled,
        MarkApplied,
        VariantModifier,
        Unavailable,
    }

    public sealed record Skip(TicketLine Line, SkipReason Reason);

    public sealed record Plan(IReadOnlyList<TicketLine> Copy, IReadOnlyList<Skip> Skipped);

    public sealed record State(StateKind Kind, Plan? Plan);

    public static string Summary(TicketLine l) => QtyFormat.FormatLineQty(l.Quantity, l.SoldByWeight) + " × " + l.Name;

    /// <summary>План по отправленным строкам и меню точки.</summary>
    public static State Of(IReadOnlyList<TicketLine> sent, Func<string, CdnMenuItem?> menuItem)
    {
        var lines = sent.Where(l => !l.IsCompanion && l.WorkflowStatus is not ("cancelled" or "rejected")).ToList();
        if (lines.Count == 0) return new State(StateKind.NotSentToKitchen, null);
        var copy = new List<TicketLine>();
        var skipped = new List<Skip>();
        foreach (var l in lines)
        {
            var item = menuItem(l.ItemId);
            SkipReason? reason = l.SoldByWeight ? SkipReason.QtyScaled
                : l.IsMarked ? SkipReason.MarkApplied
                : item is null || item.Stoplist ? SkipReason.Unavailable
                : !ChoicesExist(l, item) ? SkipReason.VariantModifier
                : null;
            if (reason is { } r) skipped.Add(new Skip(l, r));
            else copy.Add(l);
        }
        var plan = new Plan(copy, skipped);
        return new State(copy.Count > 0 ? StateKind.Repeatable : StateKind.NothingToCopy, plan);
    }

    private static bool ChoicesExist(TicketLine l, CdnMenuItem item) =>
        l.Variants.All(kv => item.VariantGroups.FirstOrDefault(g => g.Id == kv.Key)?.Variants.Any(v => v.Id == kv.Value) == true)
        && l.Addons.All(id => item.Addons.Any(a => a.Id == id))
        && l.Modifiers.All(kv => item.Modifiers.FirstOrDefault(g => g.Id == kv.Key) is { } g && kv.Value.All(id => g.Options.Any(o => o.Id == id)));
}
