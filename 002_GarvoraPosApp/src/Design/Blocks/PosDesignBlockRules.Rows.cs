using Garvora.Pos.Design.Model;

namespace Garvora.Pos.App.Design.Blocks;

public static partial class PosDesignBlockRules
{
    /// <summary>
    /// Видимые блоки ряда в порядке ряда: скрытые в части пропускаются.
    /// </summary>
    public static IEnumerable<string> VisibleRow(PosScreenDesign d, string zone, string row) =>
        RowOrder(d, zone, row).Where(id => !d.Hidden.Contains(id));
}
