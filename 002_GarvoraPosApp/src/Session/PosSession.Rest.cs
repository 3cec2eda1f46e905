using Garvora.Pos.App.Ui;

namespace Garvora.Pos.App.Session;

/// <summary>Сессия кассы: плотность экрана для дизайна и крупных целей касания.</summary>
public sealed partial class PosSession
{
    /// <summary>
    /// Сколько dip на миллиметр экрана: диагональ монитора в dip против диагонали в мм (ручная прежде
    /// измеренной); диагональ или размер монитора неизвестны — null.
    /// </summary>
    public double? ScreenDipPerMm
    {
        get
        {
            var probe = PosScreenPassport.Probe();
            if (ScreenSize.DiagonalIn is not { } inches || inches <= 0 || probe.WidthPx <= 0 || probe.HeightPx <= 0) return null;
            // Bounds монитора — в пикселях устройства; масштаб переводит их в dip.
            var dips = Math.Sqrt((double)probe.WidthPx * probe.WidthPx + (double)probe.HeightPx * probe.HeightPx) / (probe.Scale ?? 1);
            return dips / (inches * 25.4);
        }
    }
}
