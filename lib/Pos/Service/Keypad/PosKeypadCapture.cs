namespace Garvora.Pos.Service.Keypad;

/// <summary>
/// Запись триггера: клавиша с модификатором или непечатная клавиша — сразу триггер; печатные символы копятся и,
/// когда ввод затих (<see cref="Settle"/>), становятся макросом (один символ — клавишей).
/// </summary>
public sealed class PosKeypadCapture
{
    private readonly System.Text.StringBuilder _typed = new();
    private KeypadStroke? _lastPrintable;

    public sealed record KeyResult(KeypadTrigger? Trigger);

    public KeyResult OnKey(KeypadStroke stroke, long nowMs)
    {
        if (stroke.Ctrl || stroke.Alt || stroke.Meta || !PosKeypadCodes.IsPrintable(stroke.Code))
        {
            _typed.Clear();
            return new KeyResult(new KeypadTrigger(stroke, null));
        }
        _lastPrintable = stroke;
        return new KeyResult(null);
    }

    public void OnChar(string text, long nowMs) => _typed.Append(text);

    public KeypadTrigger? Settle()
    {
        var typed = _typed.ToString();
        _typed.Clear();
        if (typed.Length > 1) return new KeypadTrigger(null, typed);
        if (_lastPrintable is { } key) return new KeypadTrigger(key, null);
        return null;
    }
}

/// <summary>Коды клавиш раскладки из имён клавиш Avalonia.</summary>
public static class PosKeypadCodes
{
    private static readonly HashSet<string> Modifiers = new(StringComparer.Ordinal)
    {
        "LeftCtrl", "RightCtrl", "LeftAlt", "RightAlt", "LeftShift", "RightShift", "LWin", "RWin",
    };

    /// <summary>"D1" → "1", "NumPad1" → "Num1", остальное как есть; пустое и "None" — null.</summary>
    public static string? FromKeyName(string? name)
    {
        if (string.IsNullOrEmpty(name) || name == "None") return null;
        if (name.Length == 2 && name[0] == 'D' && char.IsDigit(name[1])) return name[1..];
        if (name.StartsWith("NumPad", StringComparison.Ordinal) && name.Length == 7) return "Num" + name[6..];
        return name;
    }

    public static bool IsModifier(string code) => Modifiers.Contains(code);

    /// <summary>Буква или цифра верхнего ряда: её печатают, а не нажимают как команду.</summary>
    public static bool IsPrintable(string code) => code.Length == 1 && char.IsLetterOrDigit(code[0]);
}
