/*
 * Holds the on-screen texts for the QR payment window in two fixed sets, Russian and English, and
 * picks one by interface locale. ForLocale selects Russian only for a locale starting with "ru";
 * every other locale, including null or empty, gets English. Every property defaults to "", so a
 * property left out of a set shows blank instead of failing. Templates such as Partial carry named
 * placeholders that Fill swaps for values by plain text replacement.
 */
namespace Garvora.Pos.Money;

/// <summary>Тексты окна оплаты по QR-коду по языку интерфейса; английский, когда язык не русский.</summary>
public sealed record QrPayTexts
{
    public string Command { get; init; } = "";
    public string Title { get; init; } = "";
    public string DueLabel { get; init; } = "";
    public string Preparing { get; init; } = "";
    public string ScanHint { get; init; } = "";
    public string DisplayHint { get; init; } = "";
    public string Waiting { get; init; } = "";
    /// <summary>«{paid}» — оплачено через это окно, «{due}» — осталось.</summary>
    public string Partial { get; init; } = "";
    public string Covered { get; init; } = "";
    public string TakeRest { get; init; } = "";
    public string CopyLink { get; init; } = "";
    public string LinkCopied { get; init; } = "";
    public string LinkError { get; init; } = "";
    public string CloseFailed { get; init; } = "";
    public string ClosedElsewhere { get; init; } = "";
    public string Unsent { get; init; } = "";
    public string Offline { get; init; } = "";
    public string NoProviders { get; init; } = "";
    public string Close { get; init; } = "";

    /// <summary>
    /// Replaces every "{name}" in the template with value, matching case exactly; a placeholder
    /// that is absent leaves the text unchanged. Each placeholder needs its own call, e.g.
    /// Fill("Paid {paid}, {due} left", "paid", "10") gives "Paid 10, {due} left", and a second call
    /// for "due" finishes it.
    /// </summary>
    public static string Fill(string template, string name, string value) => template.Replace("{" + name + "}", value, StringComparison.Ordinal);

    /// <summary>
    /// A case-insensitive prefix test, so "ru", "ru-RU" and "RU" all give Russian, while "en-US",
    /// "uk" or null give English.
    /// </summary>
    public static QrPayTexts ForLocale(string? locale) => (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    /// <summary>
    /// Both sets are shared static instances; with init-only properties a caller can only change a
    /// text by making a copy with a with-expression.
    /// </summary>
    private static readonly QrPayTexts Ru = new()
    {
        Command = "Оплата QR", Title = "Оплата QR-кодом", DueLabel = "К оплате", Preparing = "Готовлю ссылку на оплату…",
        ScanHint = "Гость наводит камеру телефона на QR-код и платит со своего телефона.", DisplayHint = "Наведите камеру на QR-код, чтобы оплатить",
        Waiting = "Ждём оплату…", Partial = "Оплачено {paid}, осталось {due}", Covered = "Счёт оплачен", TakeRest = "Остаток — другим способом",
        CopyLink = "Скопировать ссылку", LinkCopied = "Ссылка скопирована", LinkError = "Не удалось получить ссылку на оплату.",
        CloseFailed = "Счёт оплачен, но не закрылся. Пробую ещё раз…", ClosedElsewhere = "Счёт уже закрыт на другой кассе.",
        Unsent = "Сначала отправьте новые позиции.", Offline = "Нет связи: QR-оплата недоступна.",
        NoProviders = "У точки не подключена онлайн-оплата.", Close = "Закрыть",
    };

    private static readonly QrPayTexts En = new()
    {
        Command = "QR pay", Title = "Pay by QR code", DueLabel = "Amount due", Preparing = "Preparing the payment link…",
        ScanHint = "The guest points the phone camera at the QR code and pays from the phone.", DisplayHint = "Point your camera at the QR code to pay",
        Waiting = "Waiting for payment…", Partial = "Paid {paid}, {due} left", Covered = "The bill is paid", TakeRest = "Take the rest another way",
        CopyLink = "Copy link", LinkCopied = "Link copied", LinkError = "Couldn't get a payment link.",
        CloseFailed = "The bill is paid but didn't close. Trying again…", ClosedElsewhere = "The bill was already closed on another till.",
        Unsent = "Send the new items first.", Offline = "Offline: QR payment isn't available.",
        NoProviders = "This location has no online payment set up.", Close = "Close",
    };
}
