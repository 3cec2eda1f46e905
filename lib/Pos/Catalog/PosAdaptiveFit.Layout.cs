namespace Garvora.Pos.Catalog;

public static partial class PosAdaptiveFit
{
    /// <summary>Наименьшая ширина кнопки «Сохранить» в нижнем ряду чека (dip).</summary>
    public const double PayMinDip = 120;

    /// <summary>Шапка экрана сливается с шапкой окна, когда окно низкое (меньше 720 dip) или узкое (меньше 600).</summary>
    public static bool MergedHead(double width, double height) => height is > 0 and < 720 || width is > 0 and < 600;
}
