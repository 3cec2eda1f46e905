/*
 * Supplies the wording for the customer-receipt sheet: contact entry, delivery notices, send
 * buttons, QR code and link copying. ForLocale returns one of two shared static instances, Russian
 * or English. Callers fill the {to}, {n}, {max} and {num} slots through Fill. Error maps a send
 * error to its message and falls back to the Failed text.
 */
namespace Garvora.Pos.Money;

/// <summary>Тексты чека покупателю (контакт при оплате, отправка копии) по языку интерфейса; английский, когда язык не русский.</summary>
public sealed partial record ReceiptSendTexts
{
    /// <summary>
    /// Every text is nullable, but both instances that ForLocale returns set all of them. A null
    /// only appears on a record built directly with new, and Command turns a null Title into "".
    /// </summary>
    public string? Title { get; init; }
    public string? ContactLabel { get; init; }
    public string? ContactPlaceholder { get; init; }
    public string? ContactInvalid { get; init; }
    public string? ContactHintOfd { get; init; }
    public string? ContactHintCopy { get; init; }
    public string? UseCustomer { get; init; }
    public string? Paperless { get; init; }
    public string? PaperlessHint { get; init; }
    public string? DeliveredOfd { get; init; }
    public string? DeliveredCopy { get; init; }
    public string? DeliveryFailed { get; init; }
    public string? EmailLabel { get; init; }
    public string? PhoneLabel { get; init; }
    public string? SendEmail { get; init; }
    public string? SendSms { get; init; }
    public string? SendButton { get; init; }
    public string? SentTo { get; init; }
    public string? SmsUnavailable { get; init; }
    public string? RuCopyNote { get; init; }
    public string? ReceiptLine { get; init; }
    public string? PendingReceipt { get; init; }
    public string? Loading { get; init; }
    public string? ErrorReceiptNotFound { get; init; }
    public string? QrTitle { get; init; }
    public string? QrHint { get; init; }
    public string? QrButton { get; init; }
    public string? QrShow { get; init; }
    public string? CopyLink { get; init; }
    public string? LinkCopied { get; init; }
    public string? Close { get; init; }
    /// <summary>
    /// Private with init, so only the two static initializers below can fill it. Each of them maps
    /// the same five errors, including Failed, which Error relies on as its fallback.
    /// </summary>
    private IReadOnlyDictionary<ReceiptSendError, string> Errors { get; init; } = new Dictionary<ReceiptSendError, string>();

    /// <summary>
    /// TryGetValue covers the listed errors. Any other value gets the Failed message, for example
    /// "Not sent. Try again." in English. The indexer needs Failed to be present in the dictionary.
    /// </summary>
    public string Error(ReceiptSendError e) => Errors.TryGetValue(e, out var s) ? s : Errors[ReceiptSendError.Failed];

    /// <summary>Подставляет значение вместо «{name}».</summary>
    public static string Fill(string template, string name, string value) => template.Replace("{" + name + "}", value);

    /// <summary>
    /// The prefix test ignores case, so "ru", "RU" and "ru-RU" give Russian. "uk", "en-US", "" and
    /// null, which is treated as "", give English. Each call for one language returns the same
    /// instance.
    /// </summary>
    public static ReceiptSendTexts ForLocale(string? locale) => (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    /// <summary>
    /// Built once and shared by every caller. The record has only init members, so no caller can
    /// change it after ForLocale hands it out.
    /// </summary>
    private static readonly ReceiptSendTexts Ru = new()
    {
        Title = "Отправить чек", ContactLabel = "Чек покупателю", ContactPlaceholder = "e-mail или телефон",
        ContactInvalid = "Это не e-mail и не номер телефона.", ContactHintOfd = "Чек придёт от ОФД на e-mail или SMS.",
        ContactHintCopy = "Пришлём копию чека.", UseCustomer = "Гостю: {to}", Paperless = "Без бумажного чека",
        PaperlessHint = "Бумажный чек не печатается, покупатель получит электронный.", DeliveredOfd = "Чек отправлен через ОФД: {to}",
        DeliveredCopy = "Копия чека отправлена: {to}", DeliveryFailed = "Чек покупателю не отправлен.",
        EmailLabel = "E-mail", PhoneLabel = "Телефон", SendEmail = "Отправить на e-mail", SendSms = "Отправить SMS",
        SendButton = "Отправить", SentTo = "Отправлено: {to} ({n} из {max})", SmsUnavailable = "SMS в этом контуре не отправляются.",
        RuCopyNote = "Это копия; фискальный чек покупатель получает от ОФД.", ReceiptLine = "Чек № {num}",
        PendingReceipt = "Чек ещё не записан — отправить можно позже.", Loading = "Загрузка…",
        ErrorReceiptNotFound = "Чек не найден.", QrTitle = "QR-код чека", QrHint = "Покупатель откроет чек по QR-коду.",
        QrButton = "QR-код", QrShow = "Показать QR-код", CopyLink = "Скопировать ссылку", LinkCopied = "Ссылка скопирована",
        Close = "Закрыть",
        Errors = new Dictionary<ReceiptSendError, string>
        {
            [ReceiptSendError.Failed] = "Не отправлено. Повторите.",
            [ReceiptSendError.FetchFailed] = "Ссылку на чек получить не удалось.",
            [ReceiptSendError.NotFound] = "Чек не найден.",
            [ReceiptSendError.Limit] = "Больше отправлять нельзя.",
            [ReceiptSendError.Offline] = "Нет связи с облаком.",
        },
    };

    /// <summary>
    /// Mirrors the Russian instance key for key, with the same placeholder names, so any Fill call
    /// works for either language.
    /// </summary>
    private static readonly ReceiptSendTexts En = new()
    {
        Title = "Send receipt", ContactLabel = "Receipt to the customer", ContactPlaceholder = "e-mail or phone",
        ContactInvalid = "This is neither an e-mail nor a phone number.", ContactHintOfd = "The fiscal data operator sends the receipt.",
        ContactHintCopy = "We send a copy of the receipt.", UseCustomer = "To the guest: {to}", Paperless = "No paper receipt",
        PaperlessHint = "No paper receipt is printed; the customer gets an electronic one.", DeliveredOfd = "Receipt sent by the fiscal operator: {to}",
        DeliveredCopy = "Receipt copy sent: {to}", DeliveryFailed = "The receipt was not sent to the customer.",
        EmailLabel = "E-mail", PhoneLabel = "Phone", SendEmail = "Send by e-mail", SendSms = "Send SMS",
        SendButton = "Send", SentTo = "Sent: {to} ({n} of {max})", SmsUnavailable = "SMS is not sent in this region.",
        RuCopyNote = "This is a copy; the fiscal receipt comes from the fiscal operator.", ReceiptLine = "Receipt No. {num}",
        PendingReceipt = "The receipt is not recorded yet; send it later.", Loading = "Loading…",
        ErrorReceiptNotFound = "Receipt not found.", QrTitle = "Receipt QR code", QrHint = "The customer opens the receipt by the QR code.",
        QrButton = "QR code", QrShow = "Show QR code", CopyLink = "Copy link", LinkCopied = "Link copied", Close = "Close",
        Errors = new Dictionary<ReceiptSendError, string>
        {
            [ReceiptSendError.Failed] = "Not sent. Try again.",
            [ReceiptSendError.FetchFailed] = "Could not get the receipt link.",
            [ReceiptSendError.NotFound] = "Receipt not found.",
            [ReceiptSendError.Limit] = "No more sends allowed.",
            [ReceiptSendError.Offline] = "No connection to the cloud.",
        },
    };
}
