/*
 * Holds the payment-link wording for both languages as two fixed instances, Ru and En, that
 * ForLocale picks between. Plain properties carry the sentences. Two private dictionaries turn
 * channel codes and refusal codes into labels, and ChannelLabel and RefusalText read them. Fill
 * puts a value into one "{name}" placeholder, such as {time} in CommandWaiting and Waiting or
 * {amount} in AmountLine.
 */
namespace Garvora.Pos.Money.PayLink;

/// <summary>Тексты оплаты по ссылке по языку интерфейса; английский, когда язык не русский.</summary>
public sealed record PosPayLinkTexts
{
    public string Command { get; init; } = "";
    /// <summary>«{time}» — до какого времени ждём оплату.</summary>
    public string CommandWaiting { get; init; } = "";
    public string CommandHint { get; init; } = "";
    public string Intro { get; init; } = "";
    /// <summary>«{amount}».</summary>
    public string AmountLine { get; init; } = "";
    public string Channel { get; init; } = "";
    public string Email { get; init; } = "";
    public string Phone { get; init; } = "";
    public string EmailPlaceholder { get; init; } = "";
    public string PhonePlaceholder { get; init; } = "";
    public string Send { get; init; } = "";
    public string Sending { get; init; } = "";
    public string SentEmail { get; init; } = "";
    public string SentSms { get; init; } = "";
    public string Issued { get; init; } = "";
    /// <summary>«{time}».</summary>
    public string Waiting { get; init; } = "";
    public string WaitingPaid { get; init; } = "";
    public string WaitingExpired { get; init; } = "";
    public string WaitingCancelled { get; init; } = "";
    public string Copy { get; init; } = "";
    public string Copied { get; init; } = "";
    public string QrHint { get; init; } = "";
    public string Check { get; init; } = "";
    public string CancelLink { get; init; } = "";
    public string CancelConfirm { get; init; } = "";
    public string Cancelled { get; init; } = "";
    public string Frozen { get; init; } = "";
    public string ContactInvalid { get; init; } = "";
    public string SaveFirst { get; init; } = "";
    public string Error { get; init; } = "";
    /// <summary>
    /// Keys are the channel codes "link", "email" and "sms", the last two being those for which
    /// PosPayLink.NeedsContact asks for a contact.
    /// </summary>
    private IReadOnlyDictionary<string, string> Channels { get; init; } = new Dictionary<string, string>();
    /// <summary>
    /// Keys are refusal codes; the "offline" key matches the code PosPayLink.LocalRefusal returns.
    /// That method's "contact" code has no key here, and its wording is in ContactInvalid instead.
    /// </summary>
    private IReadOnlyDictionary<string, string> Refusals { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// An unknown channel code is shown as the code itself rather than empty.
    /// </summary>
    public string ChannelLabel(string channel) => Channels.TryGetValue(channel, out var s) ? s : channel;

    /// <summary>Текст отказа по коду; неизвестный код — null.</summary>
    public string? RefusalText(string code) => Refusals.GetValueOrDefault(code);

    /// <summary>
    /// Uses the two-string Replace, which compares ordinally and replaces every occurrence. For
    /// example, Fill(Waiting, "time", "18:30") on the English text gives "Waiting for payment until
    /// 18:30.".
    /// </summary>
    public static string Fill(string template, string name, string value) => template.Replace("{" + name + "}", value);

    /// <summary>
    /// Russian only for locales starting with "ru" (any case); null, empty and any other locale get
    /// English. The same shared instance is returned on every call.
    /// </summary>
    public static PosPayLinkTexts ForLocale(string? locale) => (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    /// <summary>
    /// Each property is set explicitly. One left out would keep its "" default and show blank
    /// rather than fall back to the English text.
    /// </summary>
    private static readonly PosPayLinkTexts Ru = new()
    {
        Command = "Ссылка на оплату", CommandWaiting = "Ссылка на оплату · ждём до {time}", CommandHint = "Гость оплатит счёт по ссылке или QR-коду.",
        Intro = "Гость оплатит счёт по ссылке со своего телефона.", AmountLine = "К оплате: {amount}", Channel = "Как отправить",
        Email = "E-mail", Phone = "Телефон", EmailPlaceholder = "guest@example.com", PhonePlaceholder = "+7 900 000-00-00",
        Send = "Выпустить ссылку", Sending = "Выпускаю…", SentEmail = "Ссылка отправлена на e-mail.", SentSms = "Ссылка отправлена по SMS.",
        Issued = "Ссылка выпущена.", Waiting = "Ждём оплату до {time}.", WaitingPaid = "Счёт оплачен по ссылке.",
        WaitingExpired = "Срок ссылки истёк.", WaitingCancelled = "Ссылка отменена.", Copy = "Скопировать ссылку", Copied = "Ссылка скопирована",
        QrHint = "Гость может навести камеру на QR-код.", Check = "Проверить оплату", CancelLink = "Отменить ссылку",
        CancelConfirm = "Нажмите ещё раз, чтобы отменить ссылку.", Cancelled = "Ссылка отменена.",
        Frozen = "Пока ссылка действует, счёт не меняется.", ContactInvalid = "Проверьте e-mail или номер телефона.",
        SaveFirst = "Сначала сохраните заказ.", Error = "Ссылку выпустить не удалось.",
        Channels = new Dictionary<string, string> { ["link"] = "QR / ссылка", ["email"] = "E-mail", ["sms"] = "SMS" },
        Refusals = new Dictionary<string, string>
        {
            ["offline"] = "Нет связи с облаком.",
            ["paid"] = "Счёт уже оплачен.",
            ["empty"] = "В счёте нечего оплачивать.",
            ["disabled"] = "Оплата по ссылке у точки выключена.",
        },
    };

    /// <summary>
    /// Mirrors Ru key for key, including both dictionaries, so RefusalText and ChannelLabel behave
    /// the same in either language.
    /// </summary>
    private static readonly PosPayLinkTexts En = new()
    {
        Command = "Payment link", CommandWaiting = "Payment link · waiting until {time}", CommandHint = "The guest pays the bill by a link or QR code.",
        Intro = "The guest pays the bill by a link on their phone.", AmountLine = "To pay: {amount}", Channel = "Send by",
        Email = "E-mail", Phone = "Phone", EmailPlaceholder = "guest@example.com", PhonePlaceholder = "+1 555 000 0000",
        Send = "Issue link", Sending = "Issuing…", SentEmail = "The link was sent by e-mail.", SentSms = "The link was sent by SMS.",
        Issued = "The link is issued.", Waiting = "Waiting for payment until {time}.", WaitingPaid = "The bill was paid by link.",
        WaitingExpired = "The link has expired.", WaitingCancelled = "The link was cancelled.", Copy = "Copy link", Copied = "Link copied",
        QrHint = "The guest can point the camera at the QR code.", Check = "Check payment", CancelLink = "Cancel link",
        CancelConfirm = "Press again to cancel the link.", Cancelled = "The link was cancelled.",
        Frozen = "While the link is live, the bill does not change.", ContactInvalid = "Check the e-mail or phone number.",
        SaveFirst = "Save the order first.", Error = "The link could not be issued.",
        Channels = new Dictionary<string, string> { ["link"] = "QR / link", ["email"] = "E-mail", ["sms"] = "SMS" },
        Refusals = new Dictionary<string, string>
        {
            ["offline"] = "No connection to the cloud.",
            ["paid"] = "The bill is already paid.",
            ["empty"] = "There is nothing to pay on the bill.",
            ["disabled"] = "Payment links are off for this location.",
        },
    };
}
