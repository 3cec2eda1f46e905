using System.Globalization;

namespace Garvora.Orders.Logic;

/// <summary>Количество строки для экрана и чека: штуки без лишних нулей, вес — до граммов.</summary>
public static class QtyFormat
{
    /// <summary>2 → "2", 1.5 → "1.5", 0.25 → "0.25".</summary>
    public static string FormatQty(double qty) =>
        Math.Round(qty, 3, MidpointRounding.AwayFromZero).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Весовая строка — с тремя знаками (0.250), штучная — как <see cref="FormatQty"/>.</summary>
    public static string FormatLineQty(double qty, bool soldByWeight) =>
        soldByWeight ? Math.Round(qty, 3, MidpointRounding.AwayFromZero).ToString("0.000", CultureInfo.InvariantCulture) : FormatQty(qty);
}
