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
    /// Ширина плитки: при заданном числе столбцов — ширина поровну на них за вычетом зазора; иначе столбцов столько,
    /// сколько плиток наименьшей ширины входит, и они растягиваются до ширины. До раскладки (ширины нет) —
    /// наименьшая ширина.
    /// </summary>
    public static double TileWidthFor(double width, PosTileLook look, double scale)
    {
        var min = look.MinTileWidth(scale > 0 ? scale : 1);
        if (width <= 0) return min;
        var cols = look.Columns > 0 ? look.Columns : Math.Max(1, (int)((width + look.Gap) / (min + look.Gap)));
        return Math.Max(1, Math.Floor(width / cols - look.Gap));
    }
}
