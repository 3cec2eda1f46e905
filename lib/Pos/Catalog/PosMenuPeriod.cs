using System.Globalization;

namespace Garvora.Pos.Catalog;

/// <summary>Периоды меню и их скидки: подписи.</summary>
public static class PosMenuPeriod
{
    /// <summary>Процент для подписи: 10 → «10%», 12.5 → «12.5%».</summary>
    public static string PercentLabel(double percent) => percent.ToString("0.##", CultureInfo.InvariantCulture) + "%";
}
