using Avalonia.Input;
using Garvora.Core.ScreenLock;

namespace Garvora.Kiosk.App.Platform;

/// <summary>Чей композитор показывает окно.</summary>
public enum KioskDisplayKind
{
    /// <summary>Сеанс-киоск ОС: в сеансе нет ничего, кроме приложения.</summary>
    OsSession,
    /// <summary>Обычный сеанс X11: клавиатуру можно захватить.</summary>
    X11Session,
    /// <summary>Сеанс Wayland: захват клавиатуры приложению не дают.</summary>
    Wayland,
    /// <summary>Экрана нет или он неизвестен.</summary>
    None,
}

/// <summary>Что умеет замок рабочего места на этом экране.</summary>
public static class KioskDisplayServer
{
    /// <summary>Переменная, которую ставит сеанс-киоск ОС.</summary>
    public const string KioskSessionEnv = "GARVORA_KIOSK_SESSION";

    public static KioskDisplayKind Detect(Func<string, string?> env)
    {
        if (env(KioskSessionEnv) is { Length: > 0 } k && k != "0") return KioskDisplayKind.OsSession;
        var type = env("XDG_SESSION_TYPE");
        if (string.Equals(type, "wayland", StringComparison.OrdinalIgnoreCase) || env("WAYLAND_DISPLAY") is { Length: > 0 })
            return KioskDisplayKind.Wayland;
        if (string.Equals(type, "x11", StringComparison.OrdinalIgnoreCase) || env("DISPLAY") is { Length: > 0 })
            return KioskDisplayKind.X11Session;
        return KioskDisplayKind.None;
    }

    /// <summary>Захват клавиатуры пробуют только в X11.</summary>
    public static bool TryGrab(KioskDisplayKind kind) => kind == KioskDisplayKind.X11Session;

    /// <summary>Слой перехвата клавиш по итогу последнего захвата.</summary>
    public static ScreenHookState Hook(KioskDisplayKind kind, X11GrabResult? grab) => grab switch
    {
        null => ScreenHookState.Uninstalled,
        X11GrabResult.Success when kind == KioskDisplayKind.X11Session => ScreenHookState.Installed,
        X11GrabResult.NoDisplay => ScreenHookState.Uninstalled,
        _ => ScreenHookState.Refused,
    };

    public static ScreenOsLockMode OsLock(KioskDisplayKind kind) =>
        kind == KioskDisplayKind.OsSession ? ScreenOsLockMode.KioskSession : ScreenOsLockMode.Off;
}

/// <summary>Клавиши Avalonia для фильтра замка: имя клавиши и модификаторы в его словах.</summary>
public static class AvaloniaKioskKeys
{
    public static ScreenKeyVerdict Decide(ScreenKeyFilter filter, Key key, KeyModifiers modifiers, bool down)
    {
        var mods = ScreenModifiers.None;
        if (modifiers.HasFlag(KeyModifiers.Control)) mods |= ScreenModifiers.Ctrl;
        if (modifiers.HasFlag(KeyModifiers.Shift)) mods |= ScreenModifiers.Shift;
        if (modifiers.HasFlag(KeyModifiers.Alt)) mods |= ScreenModifiers.Alt;
        if (modifiers.HasFlag(KeyModifiers.Meta)) mods |= ScreenModifiers.Meta;
        return filter.Decide(key.ToString(), mods, down);
    }
}
