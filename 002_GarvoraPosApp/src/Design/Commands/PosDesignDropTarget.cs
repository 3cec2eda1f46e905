namespace Garvora.Pos.App.Design.Commands;

using Garvora.Pos.App.Design.Shell;

/// <summary>Pure, Avalonia-free reorder target selection. List slots are scanned in render order.
/// A slot is eligible when it belongs to the target zone and its box intersects the target box
/// inflated by twelve units. A source that sits before the target in the same zone (by the sum of
/// its centre coordinates) moves forward and takes the furthest eligible slot. Any other drag takes
/// the nearest one. Ties go to the earlier slot.</summary>
public static class PosDesignDropTarget
{
    /// <summary>
    /// Orders boxes along the diagonal: a centre at (100, 40) keys to 140.
    /// </summary>
    static double Key(PosDesignBox b) => b.CenterX + b.CenterY;

    /// <summary>The picked slot index, or -1 when nothing eligible intersects the inflated
    /// target.</summary>
    public static int Pick(IReadOnlyList<(string Zone, PosDesignBox Box)> slots, string targetZone,
                          PosDesignBox target, string sourceZone, PosDesignBox? source)
    {
        PosDesignBox floor = target.Inflate(12);
        // A null source or one from another zone always takes the smallest key.
        bool forward = sourceZone == targetZone && source is { } s && Key(s) < Key(target);
        int pick = -1;
        for (int k = 0; k < slots.Count; k++)
        {
            PosDesignBox b = slots[k].Box;
            if (slots[k].Zone != targetZone || b.Right <= floor.X || b.X >= floor.Right || b.Bottom <= floor.Y || b.Y >= floor.Bottom)
                continue;
            // Strict comparison keeps the earlier slot on equal keys. Forward keeps the largest
            // key, otherwise the smallest.
            if (pick >= 0 && !(forward ? Key(b) > Key(slots[pick].Box) : Key(b) < Key(slots[pick].Box)))
                continue;
            pick = k;
        }
        return pick;
    }
}
