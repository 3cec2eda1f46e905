using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Display;

namespace Garvora.Pos.App.Session;

/// <summary>Сессия кассы: экран для раскладки приёма заказа.</summary>
public sealed partial class PosSession
{
    private PosScreenSize? _screenSizeSeen;

    /// <summary>Монитор окна кассы сейчас: диагональ, размер в пикселях, масштаб.</summary>
    public PosScreenProbe ScreenProbe => PosScreenPassport.Probe();

    /// <summary>
    /// Запоминает размер экрана; true — он изменился с прошлого раза (класс, диагональ или откуда она),
    /// и вид экрана надо применить заново. Первый вызов только запоминает.
    /// </summary>
    public bool RefreshScreenSize()
    {
        var now = ScreenSize;
        var changed = _screenSizeSeen is { } seen && seen != now;
        _screenSizeSeen = now;
        return changed;
    }
}
