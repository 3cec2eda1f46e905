namespace Garvora.Pos.Design.Keyboard;

/// Вид поля ввода режима настройки.
public enum PosDesignFieldKind { Text, Plain, Numeric, Search, Shortcode, Sizes, ButtonName }

/// Что открыло поле: фокус без касания, касание (или перо), мышь.
public enum PosFocusTrigger { OnFocus, Touch, Mouse }

/// Какую клавиатуру показать: никакой своей, свою на кассе или цифровую.
public enum PosTextInputMode { Plain, Register, Numpad }

/// Обстановка: сенсорный экран, экранная клавиатура ОС, окно поверх всех, устройство под управлением, принудительно своя.
public sealed record PosKbEnvironment(bool Touch, bool SystemKeyboard, bool Locked, bool Device, bool Forced);

/// Решение о клавиатуре и правило, по которому оно принято; NoOsKeyboard — клавиатуру ОС не звать.
public sealed record PosTextInputDecision(PosTextInputMode Mode, bool NoOsKeyboard, string Rule);

/// <summary>
/// Какая клавиатура у поля, по порядку правил: экранная клавиатура ОС — ничего своего; цифровое
/// поле без принуждения — цифры; принуждение — своя; касание — своя; мышь в управляемом окне —
/// обычная; устройство под управлением — своя; иначе обычная.
/// </summary>
public static class PosDesignTextInputPolicy
{
    public static PosTextInputDecision Decide(PosDesignFieldKind kind, PosFocusTrigger trigger, PosKbEnvironment env)
    {
        if (env.SystemKeyboard && !env.Forced) return new(PosTextInputMode.Plain, false, "os-keyboard");
        if (kind == PosDesignFieldKind.Numeric && !env.Forced) return new(PosTextInputMode.Numpad, true, "numeric");
        if (env.Forced) return new(PosTextInputMode.Register, true, "forced");
        if (trigger == PosFocusTrigger.Touch) return new(PosTextInputMode.Register, true, "touch");
        if (trigger == PosFocusTrigger.Mouse && env.Locked) return new(PosTextInputMode.Plain, false, "mouse");
        if (env.Device || env.Locked) return new(PosTextInputMode.Register, true, "device");
        return env.Touch && trigger == PosFocusTrigger.OnFocus
            ? new(PosTextInputMode.Register, true, "touch-device")
            : new(PosTextInputMode.Plain, false, "desktop");
    }

    public static int MaxLength(PosDesignFieldKind kind) => kind switch
    {
        PosDesignFieldKind.ButtonName => 32,
        PosDesignFieldKind.Shortcode or PosDesignFieldKind.Numeric => 12,
        PosDesignFieldKind.Search or PosDesignFieldKind.Sizes => 64,
        _ => 200,
    };

    /// С заглавной начинаются названия и текст.
    public static bool CapitalStart(PosDesignFieldKind kind) => kind is PosDesignFieldKind.ButtonName or PosDesignFieldKind.Text;

    /// Высота клавиши по высоте окна: 7% окна в пределах 44–64.
    public static double KeyHeight(double windowHeight) => Math.Clamp(Math.Round(windowHeight * 0.07), 44, 64);

    /// Ответ gsettings: true / false; иное — null.
    public static bool? ParseGsettingsBool(string? output) => output?.Trim().ToLowerInvariant() switch
    {
        "true" => true,
        "false" => false,
        _ => null,
    };

    /// Экранная клавиатура ОС: по настройке рабочего стола, иначе только у мобильных оболочек.
    public static bool LinuxSystemKeyboard(string? desktop, bool? gsettings) =>
        gsettings ?? (desktop?.Contains("phosh", StringComparison.OrdinalIgnoreCase) == true);
}
