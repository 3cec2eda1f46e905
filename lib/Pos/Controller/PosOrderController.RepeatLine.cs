using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
    /// <summary>
    /// Повторяет строку (новую или отправленную): ещё одна такая же строка с тем же выбором и количеством. Ответ —
    /// почему нельзя, или null: нет строки, весовая строка, товара больше нет или он в стопе.
    /// </summary>
    public PosRepeatLine.Block? RepeatLine(string? lineId)
    {
        var t = Taking.Value;
        if (!t.Active || t.AllLines.FirstOrDefault(l => l.LineId == lineId && !l.IsCompanion) is not { } line)
            return PosRepeatLine.Block.NoLine;
        if (line.SoldByWeight) return PosRepeatLine.Block.Weight;
        if (MenuItem(line.ItemId) is not { Stoplist: false }) return PosRepeatLine.Block.Unavailable;
        var copy = NewCopy(line);
        Set(x => x with { Lines = [.. x.Lines, copy, .. Companions(copy)] });
        return null;
    }
}
