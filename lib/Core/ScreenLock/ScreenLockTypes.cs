namespace Garvora.Core.ScreenLock;

/// <summary>Что делать с клавишей на запертом рабочем месте.</summary>
public enum ScreenKeyVerdict
{
    /// <summary>Клавиша идёт приложению.</summary>
    Pass,
    /// <summary>Клавиша съедается: системные сочетания не выводят из кассы.</summary>
    Swallow,
    /// <summary>Сочетание обслуживания: окно спрашивает PIN администратора.</summary>
    Maintenance,
}

/// <summary>Удерживаемые модификаторы.</summary>
[Flags]
public enum ScreenModifiers
{
    None = 0,
    Ctrl = 1,
    Shift = 2,
    Alt = 4,
    Meta = 8,
}

/// <summary>Какой слой перехвата клавиш в процессе работает.</summary>
public enum ScreenHookState
{
    /// <summary>Перехвата нет.</summary>
    Uninstalled,
    /// <summary>Клавиатура захвачена.</summary>
    Installed,
    /// <summary>Перехват просили, система отказала.</summary>
    Refused,
}

/// <summary>Замок уровня ОС (сеанс-киоск, в котором нет ничего, кроме приложения).</summary>
public enum ScreenOsLockMode
{
    Off,
    KioskSession,
}

/// <summary>Итог захвата клавиатуры X11 (коды XGrabKeyboard) и его отсутствие без X.</summary>
public enum X11GrabResult
{
    Success = 0,
    AlreadyGrabbed = 1,
    InvalidTime = 2,
    NotViewable = 3,
    Frozen = 4,
    /// <summary>Окно не на X11 или нет libX11.</summary>
    NoDisplay = 100,
}

/// <summary>Что окно делает на данном уровне замка: во весь экран, поверх всех, перехват клавиш,
/// отказ закрыться, возврат фокуса.</summary>
public sealed record ScreenWindowPlan(bool Fullscreen, bool Topmost, bool KeyHook, bool CloseGuard, bool Refocus)
{
    /// <summary>Замка нет: обычное окно.</summary>
    public static readonly ScreenWindowPlan Open = new(false, false, false, false, false);
}
