namespace Garvora.Pos.Catalog;

/// <summary>Размеры сетки меню: ширина плитки и число столбцов списка по ширине, которая есть.</summary>
public static class PosCatalogLook
{
    /// <summary>Самый узкий столбец списка товаров (при масштабе 1).</summary>
    public const double ListColumnMin = 320;

    /// <summary>Столбцы списка: заданные точкой (больше 0), иначе сколько столбцов не уже <see cref="ListColumnMin"/>
    /// × масштаб входит в ширину (хотя бы один).</summary>
    public static int ListColumnsFor(double width, int columns, double scale) =>
        columns > 0 ? columns : Math.Max(1, (int)(width / (ListColumnMin * (scale > 0 ? scale : 1))));

    /// <summary>
    /// Ширина плитки: при заданном числе столбцов — ширина поровну на них за вычетом зазора (не уже наименьшей); иначе —
    /// наименьшая ширина плитки, а столбцов столько, сколько их входит (считает панель меню). До раскладки (ширины нет)
    /// — наименьшая ширина.
    /// </summary>
    public static double TileWidthFor(double width, PosTileLook look, double scale)
    {
        var min = look.MinTileWidth(scale > 0 ? scale : 1);
        if (width <= 0 || look.Columns <= 0) return min;
        return Math.Max(min, Math.Floor(width / look.Columns - look.Gap));
    }
}
