/*
 * Models an on-screen keyboard as layouts of keys laid out on a 24-column grid, plus an immutable
 * state holding languages, symbol mode and Shift. Press applies one key to a text, caret and
 * selection and returns the new text, caret, state and action. The caller passes the returned
 * state to the next Press. Labels and spoken names come from the app's string table, with English
 * fallbacks.
 */
using System.Globalization;

namespace Garvora.Pos.Design.Keyboard;

public enum PosKbKeyKind { Char, Shift, Backspace, Space, Enter, Symbols, Language, Left, Right }

/// Клавиша: вид, знак (для Char) и ширина в долях ряда из 24.
public sealed record PosKbKey(PosKbKeyKind Kind, string? Char = null, int Width = 2);

public sealed record PosKbLayout(string Id, IReadOnlyList<IReadOnlyList<PosKbKey>> Rows);

public enum PosKbAction { None, Submit, Dismiss }

/// Итог нажатия: текст, каретка, изменился ли текст, новое состояние и действие.
public sealed record PosKbEdit(string Text, int Caret, bool Changed, PosKbState State, PosKbAction Action);

/// Состояние клавиатуры: языки, текущий язык, символы, Shift.
public sealed record PosKbState(IReadOnlyList<string> Languages, string Language, bool Symbols, bool Shift)
{
    /// Языки по языку кассы: он сам (если есть раскладка) и английский.
    public static PosKbState For(string? locale, bool shift)
    {
        // Example: "ru-RU" and "ru_ru" give "ru", and null gives "", which has no layout.
        var l = (locale ?? "").ToLowerInvariant().Split('-', '_')[0];
        // English is always present and is never listed twice. A language without a layout leaves
        // English only.
        var langs = PosDesignKeyboardLayouts.Letters.ContainsKey(l) && l != "en" ? new[] { l, "en" } : new[] { "en" };
        return new PosKbState(langs, langs[0], false, shift);
    }

    /// <summary>
    /// Language must be a key of Letters, which holds for states built by For and by the Language
    /// key.
    /// </summary>
    public PosKbLayout Current => Symbols ? PosDesignKeyboardLayouts.SymbolLayout : PosDesignKeyboardLayouts.Letters[Language];

    /// <summary>
    /// Languages is compared by content, not by reference. The hash leaves Languages out, which
    /// stays consistent with Equals.
    /// </summary>
    public bool Equals(PosKbState? other) => other is not null && Language == other.Language && Symbols == other.Symbols
        && Shift == other.Shift && Languages.SequenceEqual(other.Languages);
    public override int GetHashCode() => HashCode.Combine(Language, Symbols, Shift);
}

/// Раскладки экранной клавиатуры.
public static class PosDesignKeyboardLayouts
{
    /// <summary>
    /// Each character becomes one key of the default width 2.
    /// </summary>
    private static IReadOnlyList<PosKbKey> Chars(string s) => s.Select(c => new PosKbKey(PosKbKeyKind.Char, c.ToString())).ToList();

    /// <summary>
    /// The widths add up to 3+2+2+8+2+2+2+3 = 24, a full row; each read builds a new list.
    /// </summary>
    private static IReadOnlyList<PosKbKey> Bottom => [
        new(PosKbKeyKind.Symbols, null, 3), new(PosKbKeyKind.Language), new(PosKbKeyKind.Left), new(PosKbKeyKind.Space, null, 8),
        new(PosKbKeyKind.Right), new(PosKbKeyKind.Char, ","), new(PosKbKeyKind.Char, "."), new(PosKbKeyKind.Enter, null, 3)];

    /// <summary>
    /// The third row is wrapped in Shift and Backspace of width 3 each. For English that is 3+14+3
    /// = 20 columns.
    /// </summary>
    private static PosKbLayout Letters3(string id, string r1, string r2, string r3) => new(id, [
        Chars(r1), Chars(r2),
        [new(PosKbKeyKind.Shift, null, 3), .. Chars(r3), new(PosKbKeyKind.Backspace, null, 3)],
        Bottom]);

    public static readonly IReadOnlyDictionary<string, PosKbLayout> Letters = new Dictionary<string, PosKbLayout>(StringComparer.Ordinal)
    {
        ["en"] = Letters3("en", "qwertyuiop", "asdfghjkl", "zxcvbnm"),
        ["ru"] = Letters3("ru", "йцукенгшщзхъ", "фывапролджэ", "ячсмитьбю"),
    };

    public static readonly PosKbLayout SymbolLayout = Letters3("sym", "1234567890", "-/:;()₽&@\"", "%+=?!'#");

    /// Начальная колонка каждой клавиши ряда; ряд стоит по центру 24 колонок.
    public static IReadOnlyList<int> Columns(IReadOnlyList<PosKbKey> row)
    {
        // Integer division centres the row. Example: 10 keys of width 2 give a start of 2, and 9
        // keys give 3. The 12-key Russian top row fills all 24 columns and starts at 0; a wider
        // row is clamped to 0.
        var at = Math.Max(0, (24 - row.Sum(k => k.Width)) / 2);
        var list = new List<int>();
        foreach (var k in row) { list.Add(at); at += k.Width; }
        return list;
    }
}

/// Нажатия экранной клавиатуры.
public static class PosDesignKeyboard
{
    /// <summary>
    /// A character key's id uses its code point in hex; other keys use the lower-case kind name,
    /// such as "pos-dm-kb-backspace".
    /// </summary>
    public static string KeyId(PosKbKey key) => "pos-dm-kb-" + (key.Kind == PosKbKeyKind.Char
        ? "char-" + char.ConvertToUtf32(key.Char!, 0).ToString("x", CultureInfo.InvariantCulture)
        : key.Kind.ToString().ToLowerInvariant());

    /// <summary>
    /// Upper-casing here follows the till's locale, or "en" when it is empty, while the label on
    /// the key uses invariant upper-casing.
    /// </summary>
    private static string Shown(PosKbKey key, PosKbState state, string locale) =>
        state.Shift ? key.Char!.ToUpper(CultureInfo.GetCultureInfo(locale is { Length: > 0 } ? locale : "en")) : key.Char!;

    public static string Label(PosKbKey key, PosKbState state, PosDesignKeyboardTexts tx) => key.Kind switch
    {
        PosKbKeyKind.Char => state.Shift ? key.Char!.ToUpperInvariant() : key.Char!,
        PosKbKeyKind.Shift => "⇧",
        PosKbKeyKind.Backspace => "⌫",
        PosKbKeyKind.Space => tx.Space,
        PosKbKeyKind.Enter => "⏎",
        PosKbKeyKind.Symbols => state.Symbols ? "ABC" : "123",
        PosKbKeyKind.Language => state.Language.ToUpperInvariant(),
        PosKbKeyKind.Left => "◀",
        _ => "▶",
    };

    /// <summary>
    /// Character keys are named by their label; the Symbols key is named after the mode it switches
    /// to.
    /// </summary>
    public static string Name(PosKbKey key, PosKbState state, PosDesignKeyboardTexts tx) => key.Kind switch
    {
        PosKbKeyKind.Char => Label(key, state, tx),
        PosKbKeyKind.Shift => tx.Shift,
        PosKbKeyKind.Backspace => tx.Backspace,
        PosKbKeyKind.Space => tx.Space,
        PosKbKeyKind.Enter => tx.Enter,
        PosKbKeyKind.Symbols => state.Symbols ? tx.Letters : tx.Symbols,
        PosKbKeyKind.Language => tx.Language,
        PosKbKeyKind.Left => tx.Left,
        _ => tx.Right,
    };

    /// Стирание и стрелки повторяются при удержании.
    public static bool Repeats(PosKbKey key) => key.Kind is PosKbKeyKind.Backspace or PosKbKeyKind.Left or PosKbKeyKind.Right;

    /// <summary>
    /// Нажатие над текстом: выделение заменяется вводом или стирается; Shift действует на одну букву;
    /// предел длины maxLength (0 — без предела) не даёт вводить дальше.
    /// </summary>
    public static PosKbEdit Press(string text, int caret, int selStart, int selLength, PosKbKey key, PosKbState state, int maxLength, string locale)
    {
        // An out-of-range caret is moved into 0..text.Length.
        caret = Math.Clamp(caret, 0, text.Length);
        // A selection that is empty or reaches past the text is ignored, and the caret is used
        // instead.
        var sel = selStart >= 0 && selLength > 0 && selStart + selLength <= text.Length;
        PosKbEdit Insert(string s, PosKbState next)
        {
            var baseText = sel ? text.Remove(selStart, selLength) : text;
            var at = sel ? selStart : caret;
            // The limit is checked against the text without the selection. Example: with limit 12,
            // a 12-character text with 2 selected accepts one character. When the input is
            // refused, text and caret stay as they were but the next state still applies, so Shift
            // is used up.
            if (maxLength > 0 && baseText.Length + s.Length > maxLength) return new(text, caret, false, next, PosKbAction.None);
            return new(baseText.Insert(at, s), at + s.Length, true, next, PosKbAction.None);
        }
        switch (key.Kind)
        {
            // Shift lasts for one character and is cleared afterwards.
            case PosKbKeyKind.Char: return Insert(Shown(key, state, locale), state with { Shift = false });
            case PosKbKeyKind.Space: return Insert(" ", state);
            case PosKbKeyKind.Shift: return new(text, caret, false, state with { Shift = !state.Shift }, PosKbAction.None);
            // Switching symbols clears Shift; the language stays.
            case PosKbKeyKind.Symbols: return new(text, caret, false, state with { Symbols = !state.Symbols, Shift = false }, PosKbAction.None);
            case PosKbKeyKind.Language:
            {
                // Cycles through the list. Example: ["ru", "en"] goes ru → en → ru. A language not
                // in the list gives index -1, so the first language is chosen, and symbols mode is
                // left.
                var i = state.Languages.ToList().IndexOf(state.Language);
                return new(text, caret, false, state with { Language = state.Languages[(i + 1) % state.Languages.Count], Symbols = false }, PosKbAction.None);
            }
            case PosKbKeyKind.Backspace:
                if (sel) return new(text.Remove(selStart, selLength), selStart, true, state, PosKbAction.None);
                if (caret == 0) return new(text, caret, false, state, PosKbAction.None);
                // A surrogate pair before the caret is deleted as a whole, so no half character is
                // left.
                var n = caret >= 2 && char.IsSurrogatePair(text, caret - 2) ? 2 : 1;
                return new(text.Remove(caret - n, n), caret - n, true, state, PosKbAction.None);
            // The arrows move one UTF-16 code unit and stop at either end.
            case PosKbKeyKind.Left: return new(text, Math.Max(0, caret - 1), false, state, PosKbAction.None);
            case PosKbKeyKind.Right: return new(text, Math.Min(text.Length, caret + 1), false, state, PosKbAction.None);
            // Only Enter reaches this branch; it returns Submit with the text unchanged.
            default: return new(text, caret, false, state, PosKbAction.Submit);
        }
    }
}

/// Подписи экранной клавиатуры из таблицы строк приложения; нет строки — английская.
public sealed class PosDesignKeyboardTexts
{
    private readonly PosText _text;

    private PosDesignKeyboardTexts(PosText text) => _text = text;

    public static PosDesignKeyboardTexts For(PosText text) => new(text);

    private string T(string key, string fallback)
    {
        // Falls back to English when the key is missing, when the text is empty, or when the table
        // returns the key itself.
        try { return _text[key] is { Length: > 0 } s && s != key ? s : fallback; }
        catch (KeyNotFoundException) { return fallback; }
    }

    public string Title => T("DesignKbTitle", "Keyboard");
    public string Hide => T("DesignKbHide", "Hide keyboard");
    public string Shift => T("DesignKbShift", "Shift");
    public string Backspace => T("DesignKbBackspace", "Backspace");
    public string Space => T("DesignKbSpace", "Space");
    public string Enter => T("DesignKbEnter", "Enter");
    public string Symbols => T("DesignKbSymbols", "Symbols");
    public string Letters => T("DesignKbLetters", "Letters");
    public string Language => T("DesignKbLanguage", "Language");
    public string Left => T("DesignKbLeft", "Left");
    public string Right => T("DesignKbRight", "Right");
}
