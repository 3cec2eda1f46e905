namespace Garvora.Pos.Catalog;

public static partial class PosAdaptiveFit
{
    /// <summary>Высота клавиши панели функций и строки чека на сенсорной кассе (dip).</summary>
    public const double PadKeyDip = 56, TicketRowDip = 56;
    /// <summary>Высота нижнего ряда чека (итог и кнопки, dip).</summary>
    public const double TicketDockDip = 150;
    /// <summary>Самая маленькая клавиша в сжатом чеке — 9 мм на экране.</summary>
    public const double CompactKeyMm = 9;

    /// <summary>Наименьшая ширина клавиши панели по виду устройства (крупные клавиши — в 1.25 раза шире).</summary>
    public static double PadKeyMinDip(PosFormFactor formFactor, bool large) =>
        (formFactor switch { PosFormFactor.Compact => 72, PosFormFactor.Desktop => 88, _ => 96 }) * (large ? 1.25 : 1);

    /// <summary>
    /// Панель, подогнанная под ширину: столбцов не больше, чем клавиш наименьшей ширины входит (и чем задано), рядов — не
    /// больше, чем нужно для <paramref name="keys"/> клавиш (и чем задано); хотя бы один столбец и один ряд.
    /// </summary>
    public static PosFunctionPad FitPad(PosFunctionPad pad, int keys, double width, PosFormFactor formFactor, double gap)
    {
        var min = PadKeyMinDip(formFactor, pad.Large);
        var cols = Math.Clamp((int)((Math.Max(0, width) + gap) / (min + gap)), 1, Math.Max(1, pad.Cols));
        var rows = Math.Clamp((int)Math.Ceiling(Math.Max(1, keys) / (double)cols), 1, Math.Max(1, pad.Rows));
        return pad with { Cols = cols, Rows = rows };
    }

    /// <summary>Сколько строк чека должно оставаться видно при размере экрана: малый — 3, средний — 4, большой — 5.</summary>
    public static int TicketRowsMin(string? sizeClass) => sizeClass switch { "small" => 3, "large" => 5, _ => 4 };

    /// <summary>
    /// Панель над итогом чека отнимает строки чека: в колонке высотой <paramref name="ticketHeight"/> под панелью и
    /// нижним рядом не остаётся места на <see cref="TicketRowsMin"/> строк. До раскладки (высоты нет) — нет.
    /// </summary>
    public static bool PadCostsTicketRows(double ticketHeight, PosFunctionPad pad, string? sizeClass)
    {
        if (ticketHeight <= 0) return false;
        var padHeight = pad.Rows * PadKeyDip + (pad.Rows - 1) * 8;
        return ticketHeight - padHeight - TicketDockDip < TicketRowsMin(sizeClass) * TicketRowDip;
    }

    /// <summary>Высота клавиш сжатого чека: на три четверти ниже обычной, но не меньше 9 мм на этом экране и не выше
    /// обычной; плотность экрана неизвестна — null.</summary>
    public static double? CompactKeyHeight(double dipPerMm, double target) =>
        dipPerMm > 0 ? Math.Round(Math.Min(target, Math.Max(CompactKeyMm * dipPerMm, target * 0.75))) : null;
}
