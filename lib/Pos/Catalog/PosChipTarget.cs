namespace Garvora.Pos.Catalog;

/// <summary>Высота чипов экрана продажи по экрану: на маленьком сенсорном чуть меньше, на большом — больше.</summary>
public static class PosChipTarget
{
    /// <summary>Высота чипа в dip для экрана w×h (dip); размер неизвестен (0) — обычная: 48 на сенсорном, 36 иначе.</summary>
    public static double Chip(bool touch, double w, double h)
    {
        var shortSide = Math.Min(w, h);
        if (shortSide <= 0) return touch ? 48 : 36;
        if (touch) return shortSide < 500 ? 44 : shortSide >= 1000 ? 56 : 48;
        return shortSide >= 1000 ? 40 : 36;
    }
}
