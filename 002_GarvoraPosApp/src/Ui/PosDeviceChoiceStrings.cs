using Garvora.Pos;

namespace Garvora.Pos.App.Ui;

/// <summary>Подписи выбора «как на точке / на этой кассе» в меню устройства (ru, иначе en).</summary>
public sealed record PosCatalogChoiceStrings(string Site, string FromSite, string FromDevice)
{
    public static PosCatalogChoiceStrings For(string? lang) => PosChoiceLang.Ru(lang) ? Ru : En;

    /// <summary>Откуда значение: с точки или с кассы, и что стоит на точке.</summary>
    public string Source<T>(PosChoice<T> choice, Func<T, string> name) where T : struct =>
        string.Format(choice.FollowsSite ? FromSite : FromDevice, name(choice.Value), name(choice.Site));

    private static readonly PosCatalogChoiceStrings En = new("As on the site",
        "{0} — as set for the site", "{0} — set on this till (site: {1})");

    private static readonly PosCatalogChoiceStrings Ru = new("Как на точке",
        "{0} — как задано для точки", "{0} — задано на этой кассе (на точке: {1})");
}

/// <summary>Подписи масштаба и стороны чека (ru, иначе en).</summary>
public sealed record PosLookChoiceStrings(string Scale, string ScaleNormal, string ScaleLarger, string Side,
    string SideRight, string SideLeft)
{
    public static PosLookChoiceStrings For(string? lang) => PosChoiceLang.Ru(lang) ? Ru : En;

    private static readonly PosLookChoiceStrings En = new("Screen scale", "Normal", "Larger", "Ticket side", "Right", "Left");

    private static readonly PosLookChoiceStrings Ru = new("Масштаб экрана", "Обычный", "Крупнее", "Сторона чека", "Справа", "Слева");
}

/// <summary>Подписи правил работы: горячие клавиши, звук, автоблокировка (ru, иначе en).</summary>
public sealed record PosWorkPrefsStrings(string Hotkeys, string On, string Off, string Sound, string SoundScans,
    string SoundErrors, string NoVibration, string AutoLock, string Never, string Minutes, string AutoNextOn, string AutoNextOff)
{
    public static PosWorkPrefsStrings For(string? lang) => PosChoiceLang.Ru(lang) ? Ru : En;

    /// <summary>Время автоблокировки: 0 — не блокировать.</summary>
    public string MinutesOf(int minutes) => minutes == 0 ? Never : string.Format(Minutes, minutes);

    private static readonly PosWorkPrefsStrings En = new("Keyboard shortcuts", "On", "Off", "Feedback sound",
        "On scans", "On errors only", "This device cannot vibrate.", "Auto-lock", "Never", "{0} min",
        "After payment the site moves on to the next order.", "After payment the site stays on the paid order.");

    private static readonly PosWorkPrefsStrings Ru = new("Горячие клавиши", "Вкл.", "Выкл.", "Звук отклика",
        "При сканировании", "Только при ошибках", "Это устройство не умеет вибрировать.", "Автоблокировка", "Не блокировать",
        "{0} мин", "После оплаты точка переходит к следующему заказу.", "После оплаты точка остаётся на оплаченном заказе.");
}

internal static class PosChoiceLang
{
    public static bool Ru(string? lang) => (lang ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase);
}
