using System.Globalization;

namespace Garvora.Pos.Taking;

/// <summary>Клавиша цифровой панели.</summary>
public enum PosNumpadKey
{
    D0, D1, D2, D3, D4, D5, D6, D7, D8, D9,
    Separator,
    Back,
    Clear,
    /// <summary>Набранное — количество следующей строки.</summary>
    EnterQty,
    /// <summary>Набранное — код товара.</summary>
    EnterCode,
    DoubleZero,
}

/// <summary>
/// Цифровая панель кассы: раскладка, подписи, правка текста клавишами. Без поля ввода панель копит набор сама:
/// его можно отдать как количество (1–999) или как код товара.
/// </summary>
public static class PosNumpad
{
    public static readonly IReadOnlyList<IReadOnlyList<PosNumpadKey>> Rows =
    [
        [PosNumpadKey.D7, PosNumpadKey.D8, PosNumpadKey.D9, PosNumpadKey.Back],
        [PosNumpadKey.D4, PosNumpadKey.D5, PosNumpadKey.D6, PosNumpadKey.Clear],
        [PosNumpadKey.D1, PosNumpadKey.D2, PosNumpadKey.D3, PosNumpadKey.EnterQty],
        [PosNumpadKey.D0, PosNumpadKey.DoubleZero, PosNumpadKey.Separator, PosNumpadKey.EnterCode],
    ];

    /// <summary>Десятичный разделитель языка кассы.</summary>
    public static string DecimalSeparator(string? locale)
    {
        try { return CultureInfo.GetCultureInfo(string.IsNullOrEmpty(locale) ? "ru" : locale).NumberFormat.NumberDecimalSeparator; }
        catch (CultureNotFoundException) { return "."; }
    }

    /// <summary>Панель сама всплывает над числовым полем: как настроено (<paramref name="setting"/>), а без настройки —
    /// на сенсорном экране.</summary>
    public static bool AutoShow(bool? setting, bool touch, bool numericField) => numericField && (setting ?? touch);

    private static int? DigitOf(PosNumpadKey k) => k is >= PosNumpadKey.D0 and <= PosNumpadKey.D9 ? k - PosNumpadKey.D0 : null;

    public static string Label(PosNumpadKey k, string sep) => DigitOf(k) is { } d ? d.ToString(CultureInfo.InvariantCulture) : k switch
    {
        PosNumpadKey.Separator => sep,
        PosNumpadKey.Back => "⌫",
        PosNumpadKey.Clear => "C",
        PosNumpadKey.EnterQty => "×",
        PosNumpadKey.EnterCode => "↵",
        PosNumpadKey.DoubleZero => "00",
        _ => "",
    };

    /// <summary>Код клавиши для автоматизации: "7", "sep", "back", …</summary>
    public static string Code(PosNumpadKey k) => DigitOf(k) is { } d ? d.ToString(CultureInfo.InvariantCulture) : k switch
    {
        PosNumpadKey.Separator => "sep",
        PosNumpadKey.Back => "back",
        PosNumpadKey.Clear => "clear",
        PosNumpadKey.EnterQty => "qty",
        PosNumpadKey.EnterCode => "code",
        _ => "00",
    };

    /// <summary>Текст после клавиши. Выделенный целиком текст заменяется набором; разделитель — только в десятичном
    /// поле и один раз; длина не больше <paramref name="max"/>.</summary>
    public static string Edit(string text, PosNumpadKey k, bool decimalField, string sep, bool replaceAll, int max)
    {
        switch (k)
        {
            case PosNumpadKey.Back: return replaceAll ? "" : text.Length > 0 ? text[..^1] : text;
            case PosNumpadKey.Clear: return "";
            case PosNumpadKey.EnterQty or PosNumpadKey.EnterCode: return text;
        }
        var add = k switch
        {
            PosNumpadKey.Separator => decimalField ? sep : "",
            PosNumpadKey.DoubleZero => "00",
            _ => Label(k, sep),
        };
        var basis = replaceAll ? "" : text;
        if (add.Length == 0 || (k == PosNumpadKey.Separator && basis.Contains(sep, StringComparison.Ordinal))) return text;
        if (k == PosNumpadKey.Separator && basis.Length == 0) add = "0" + sep;
        var next = basis + add;
        return next.Length > max ? text : next;
    }

    public static int? BufferQty(string buffer) =>
        int.TryParse(buffer, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n is >= 1 and <= 999 ? n : null;

    public static string? BufferCode(string buffer) => buffer.Trim() is { Length: > 0 } code ? code : null;
}

/// <summary>Тексты цифровой панели (русский; английский для "en").</summary>
public sealed record PosNumpadTexts
{
    public string Title { get; init; } = "";
    public string Hide { get; init; } = "";
    public string CodeHint { get; init; } = "";
    private string FieldPrefix { get; init; } = "";

    /// <summary>«Ввод в поле: Количество».</summary>
    public string FieldName(string name) => FieldPrefix + name;

    public static PosNumpadTexts For(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true
            ? new() { Title = "Keypad", Hide = "Hide keypad", CodeHint = "Digits, then × for quantity or ↵ for an item code", FieldPrefix = "Typing into: " }
            : new() { Title = "Цифры", Hide = "Скрыть цифры", CodeHint = "Цифры, затем × — количество, ↵ — код товара", FieldPrefix = "Ввод в поле: " };
}
