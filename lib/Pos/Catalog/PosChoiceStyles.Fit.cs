using Garvora.Pos.Design.Look;

namespace Garvora.Pos.Catalog;

public static partial class PosChoiceStyles
{
    /// <summary>Наименьшая ширина стрелки кнопки с выбором: на сенсорном экране — по пальцу.</summary>
    public static double ArrowMinDip(PosLookInput look)
    {
        var dip = look.Touch ? 44d : 32d;
        return look.Large ? Math.Round(dip * 1.25) : dip;
    }

    /// <summary>
    /// Влезает ли кнопка с выбором (подпись не уже цели касания плюс стрелка) в ряд шириной room;
    /// ширина неизвестна (room ≤ 0) — null.
    /// </summary>
    public static bool? SplitFits(double room, double targetDip, double labelWidth, PosLookInput look) =>
        room <= 0 ? null : Math.Max(labelWidth, targetDip) + ArrowMinDip(look) <= room;
}
