namespace Garvora.Pos.Host;

/// <summary>Горячие клавиши кассы. Payment, Pay, Cash, Card, PayExact — те же клавиши под именами экрана оплаты.</summary>
public enum PosHotkey
{
    Search,
    Quantity,
    Park,
    ReceiptsHistory,
    CashShift,
    Charge,
    PayCash,
    PayCard,
    ExactCash,
    Confirm,
    StepUp,
    StepDown,
    Remove,
    Payment = Charge,
    Pay = Charge,
    Cash = PayCash,
    Card = PayCard,
    PayExact = ExactCash,
}

/// <summary>Где сейчас фокус ввода: нигде (клавиши — кассе), в однострочном поле или в многострочном.</summary>
public enum PosKeyField
{
    None,
    Single,
    Text,
    Multiline,
    MultilineText,
}

/// <summary>Нажатие: имя клавиши ("F5", "Enter", "Delete", "ArrowUp", "F") и модификаторы.</summary>
public sealed record PosKeyStroke(string Key, bool Ctrl = false, bool Shift = false, bool Alt = false)
{
    public bool NoMods => !Ctrl && !Shift && !Alt;
}

/// <summary>
/// Раскладка горячих клавиш: F3 или Ctrl+F — поиск, F2 — количество, F4 — отложить, F5 — чеки, F6 — смена, F7 — скидка,
/// F9 — наличные без сдачи, F10 — карта, F11 — точно без сдачи (оплата), F12 — к оплате, Delete — убрать строку,
/// ↑ ↓ — строка выше/ниже; набор «+», «−», «*» — шаг количества и ввод количества. В поле ввода работают только F-клавиши.
/// </summary>
public static class PosHotkeys
{
    private static readonly (PosHotkey Key, string Stroke)[] Taking =
    [
        (PosHotkey.Search, "F3"),
        (PosHotkey.Quantity, "F2"),
        (PosHotkey.Park, "F4"),
        (PosHotkey.ReceiptsHistory, "F5"),
        (PosHotkey.CashShift, "F6"),
        (PosHotkey.PayCash, "F9"),
        (PosHotkey.PayCard, "F10"),
        (PosHotkey.Charge, "F12"),
        (PosHotkey.Remove, "Delete"),
    ];

    /// <summary>Клавиши блоков чека, которые показывает легенда.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> TicketKeys = new Dictionary<string, string[]>
    {
        ["discount"] = ["F7"],
        ["lineMove"] = ["↑", "↓"],
        ["step"] = ["+", "−"],
    };

    /// <summary>Подпись клавиши: "F3"; у шага — "+"/"−", у экрана оплаты — F11 и Enter.</summary>
    public static string Hint(PosHotkey key) => key switch
    {
        PosHotkey.StepUp => "+",
        PosHotkey.StepDown => "−",
        PosHotkey.ExactCash => "F11",
        PosHotkey.Confirm => "Enter",
        _ => Taking.FirstOrDefault(t => t.Key == key).Stroke ?? "",
    };

    /// <summary>«Поиск (F3)».</summary>
    public static string Titled(string text, PosHotkey key) => Hint(key) is { Length: > 0 } h ? $"{text} ({h})" : text;

    public static PosHotkey? ResolveTaking(PosKeyStroke s, PosKeyField field)
    {
        if (s.Ctrl && !s.Alt && s.Key == "F") return PosHotkey.Search;
        if (!s.NoMods) return null;
        // В поле ввода клавиши, которые поле понимает само, остаются полю.
        if (field != PosKeyField.None && !s.Key.StartsWith('F')) return null;
        foreach (var (key, stroke) in Taking)
            if (stroke == s.Key) return key;
        return null;
    }

    public static PosHotkey? ResolvePayment(PosKeyStroke s) =>
        !s.NoMods ? null : s.Key switch
        {
            "F9" => PosHotkey.Cash,
            "F10" => PosHotkey.Card,
            "F11" => PosHotkey.PayExact,
            "F12" => PosHotkey.Pay,
            "Enter" => PosHotkey.Confirm,
            _ => null,
        };

    /// <summary>Мгновенная оплата клавишей подтверждается сразу по правилу точки: без настройки (null) и при "confirm";
    /// любое другое значение только ставит фокус на кнопку подтверждения.</summary>
    public static bool QuickPayConfirms(string? instantPayKeys) => instantPayKeys is null or "confirm";

    /// <summary>Enter без модификаторов подтверждает диалог; в многострочном поле Enter — перевод строки.</summary>
    public static bool IsDialogConfirm(PosKeyStroke s, PosKeyField field) =>
        s.NoMods && s.Key == "Enter" && field is not (PosKeyField.Multiline or PosKeyField.MultilineText);

    public static bool IsDiscount(PosKeyStroke s) => s.NoMods && s.Key == TicketKeys["discount"][0];

    /// <summary>↑ — −1, ↓ — +1; в поле ввода стрелки — полю.</summary>
    public static int? ResolveLineMove(PosKeyStroke s, PosKeyField field) =>
        field != PosKeyField.None || !s.NoMods ? null : s.Key switch { "ArrowUp" => -1, "ArrowDown" => 1, _ => null };

    /// <summary>Строка на <paramref name="delta"/> от выбранной (без выбора — с края); null — дальше некуда.</summary>
    public static string? MoveLine(IReadOnlyList<string> ids, string? current, int delta)
    {
        if (ids.Count == 0) return null;
        var at = current is null ? -1 : ids.ToList().IndexOf(current);
        var next = at < 0 ? (delta > 0 ? 0 : ids.Count - 1) : at + delta;
        return next >= 0 && next < ids.Count && next != at ? ids[next] : null;
    }

    public static int? TypedDigit(string? text) => text is { Length: 1 } t && t[0] is >= '0' and <= '9' ? t[0] - '0' : null;

    public static PosHotkey? ResolveTypedTaking(string? text, PosKeyField field) =>
        field != PosKeyField.None ? null : text switch
        {
            "+" => PosHotkey.StepUp,
            "-" or "−" => PosHotkey.StepDown,
            "*" => PosHotkey.Quantity,
            _ => null,
        };

    public static string MethodOf(PosHotkey key) => key == PosHotkey.PayCard ? "card" : "cash";

    public static IEnumerable<(string, string)> LegendRows(Func<PosHotkey, string> label, PosHotkeysTexts texts) =>
        [("F1", texts.Legend), .. Taking.Select(t => (t.Stroke, label(t.Key))), ("+ / −", label(PosHotkey.StepUp) + " / " + label(PosHotkey.StepDown))];

    public static IEnumerable<(string, string)> TicketLegendRows(PosHotkeysTexts texts) =>
        [(TicketKeys["discount"][0], texts.Discount), (string.Join(" ", TicketKeys["lineMove"]), texts.MoveLine)];
}

/// <summary>Тексты горячих клавиш на языке кассы (русский; английский для "en").</summary>
public sealed record PosHotkeysTexts
{
    public string Title { get; init; } = "";
    public string Key { get; init; } = "";
    public string Action { get; init; } = "";
    public string Legend { get; init; } = "";
    public string Quantity { get; init; } = "";
    public string StepUp { get; init; } = "";
    public string StepDown { get; init; } = "";
    public string Remove { get; init; } = "";
    public string Discount { get; init; } = "";
    public string MoveLine { get; init; } = "";
    private string Closed { get; init; } = "";
    private string Missing { get; init; } = "";
    private string Empty { get; init; } = "";

    /// <summary>Почему клавиша ничего не сделала: команды нет на экране, или она закрыта (при пустом чеке — поэтому).</summary>
    public string ClosedFor(string name, bool exists, bool ticketEmpty) =>
        name + ": " + (!exists ? Missing : ticketEmpty ? Empty : Closed);

    public static PosHotkeysTexts For(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    private static readonly PosHotkeysTexts Ru = new()
    {
        Title = "Горячие клавиши", Key = "Клавиша", Action = "Действие", Legend = "Эта подсказка",
        Quantity = "набрать цифры, затем F2", StepUp = "Количество +1", StepDown = "Количество −1", Remove = "Убрать строку",
        Discount = "Скидка на чек", MoveLine = "Строка выше / ниже",
        Closed = "сейчас недоступно", Missing = "нет на этом экране", Empty = "чек пуст",
    };

    private static readonly PosHotkeysTexts En = new()
    {
        Title = "Hotkeys", Key = "Key", Action = "Action", Legend = "This legend",
        Quantity = "type digits, then F2", StepUp = "Quantity +1", StepDown = "Quantity −1", Remove = "Remove line",
        Discount = "Check discount", MoveLine = "Line up / down",
        Closed = "not available now", Missing = "not on this screen", Empty = "the ticket is empty",
    };
}
