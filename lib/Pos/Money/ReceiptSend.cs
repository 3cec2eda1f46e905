using System.Globalization;
using System.Net.Mail;
using System.Text.Json.Nodes;
using Garvora.Print.Bridge;

namespace Garvora.Pos.Money;

public enum ReceiptContactKind { Email, Phone }

/// <summary>Куда покупатель хочет чек: e-mail (как введён, строчными) или телефон (+ и цифры).</summary>
public sealed record ReceiptContact(ReceiptContactKind Kind, string Value);

/// <summary>Канал отправки копии чека.</summary>
public enum ReceiptSendChannel { Email, Sms, Link }

public enum ReceiptSendError { Failed, FetchFailed, NotFound, Limit, Offline }

/// <summary>Отправка копии чека не удалась по причине <see cref="Reason"/>.</summary>
public sealed class ReceiptSendFailure(ReceiptSendError reason) : Exception(reason.ToString())
{
    public ReceiptSendError Reason { get; } = reason;
}

/// <summary>Чем кончилась отправка чека после продажи: ушёл через ОФД, ушла копия, не ушло.</summary>
public abstract record ReceiptDelivery
{
    public sealed record Ofd(string To) : ReceiptDelivery;
    public sealed record Sent(string To) : ReceiptDelivery;
    public sealed record Failed(ReceiptSendError Error) : ReceiptDelivery;
}

/// <summary>
/// Что умеет ККТ точки (ответ моста на <c>GET /fiscal/status</c>): передать контакт покупателя в ОФД
/// (<c>ofdContact</c>) и не печатать бумажный чек (<c>paperless</c>).
/// </summary>
public sealed record ReceiptContactCaps(bool OfdContact, bool Paperless)
{
    public static ReceiptContactCaps? Of(BridgeHttpReply reply)
    {
        if (reply is not BridgeHttpReply.Answered { Status: 200 } ok) return null;
        try
        {
            var json = JsonNode.Parse(ok.Body);
            return new ReceiptContactCaps((bool?)json?["ofdContact"] ?? false, (bool?)json?["paperless"] ?? false);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}

/// <summary>Правила чека покупателю: разбор контакта, маска, что доступно в стране точки.</summary>
public static class ReceiptSendRules
{
    /// <summary>Сколько раз одну копию можно отправить по каналу.</summary>
    public static int SendMax(ReceiptSendChannel channel) => channel == ReceiptSendChannel.Sms ? 3 : 5;

    /// <summary>Точка в России: чек покупателю уходит через ОФД (54-ФЗ).</summary>
    public static bool IsRu(string? country) => string.Equals(country?.Trim(), "RU", StringComparison.OrdinalIgnoreCase);

    /// <summary>SMS-копии есть только в своём контуре.</summary>
    public static bool SmsAvailable(bool ownCircuit) => ownCircuit;

    public static bool OfdContactSupported(ReceiptContactCaps? caps, bool ru) => ru && caps is { OfdContact: true };

    public static bool PaperlessSupported(ReceiptContactCaps? caps, bool ru) => ru && caps is { OfdContact: true, Paperless: true };

    /// <summary>
    /// Контакт из поля: с «@» — e-mail, иначе телефон (7–15 цифр; в России 10 цифр или 11 с 8/7 — номер +7).
    /// Не разобрали — null.
    /// </summary>
    public static ReceiptContact? Parse(string? text, string? country)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return null;
        if (t.Contains('@'))
        {
            return MailAddress.TryCreate(t, out var mail) && mail.Address == t && mail.Host.Contains('.')
                ? new ReceiptContact(ReceiptContactKind.Email, t.ToLowerInvariant())
                : null;
        }
        if (t.Any(c => !(char.IsAsciiDigit(c) || c is ' ' or '+' or '-' or '(' or ')'))) return null;
        var digits = new string(t.Where(char.IsAsciiDigit).ToArray());
        if (IsRu(country) && !t.StartsWith('+'))
        {
            if (digits.Length == 10) digits = "7" + digits;
            else if (digits.Length == 11 && digits[0] == '8') digits = "7" + digits[1..];
        }
        if (IsRu(country) && digits.StartsWith('7') && digits.Length != 11) return null;
        return digits.Length is >= 7 and <= 15 ? new ReceiptContact(ReceiptContactKind.Phone, "+" + digits) : null;
    }

    /// <summary>Для экрана: e-mail «i***@mail.ru», телефон «+7•••••••12-34».</summary>
    public static string Mask(ReceiptContact contact)
    {
        var v = contact.Value;
        if (contact.Kind == ReceiptContactKind.Email)
        {
            var at = v.IndexOf('@');
            return v[..Math.Min(1, at)] + "***" + v[at..];
        }
        return v.Length <= 5 ? v : v[..2] + new string('•', v.Length - 6) + v[^4..^2] + "-" + v[^2..];
    }

    /// <summary>Копию можно отправить, когда чек записан в реестре (есть id и номер).</summary>
    public static bool Sendable(Receipt? receipt) => receipt is { Id.Length: > 0, Number: > 0 };

    /// <summary>Имя канала в запросе.</summary>
    public static string Wire(ReceiptSendChannel channel) => channel switch
    {
        ReceiptSendChannel.Email => "email",
        ReceiptSendChannel.Sms => "sms",
        _ => "link",
    };

    /// <summary>Ключ операции: повтор той же отправки (тот же номер попытки) сервер не шлёт второй раз.</summary>
    public static string OpId(string receiptId, ReceiptSendChannel channel, string value, int attempt) =>
        $"receipt-send:{receiptId}:{Wire(channel)}:{value}:{attempt.ToString(CultureInfo.InvariantCulture)}";
}

/// <summary>Ответ на отправку: сколько раз отправлено по каналу, кому (маской) и ссылка на чек, если она есть.</summary>
public sealed record ReceiptSendResult(int Sent, string? ToMasked, string? Link);

/// <summary>
/// Отправка копии чека через облако ({ApiBase}/receipt-send): e-mail, SMS или только ссылка. Ключ операции не даёт
/// отправить одну и ту же копию дважды. Отказ облака — <see cref="ReceiptSendFailure"/> с причиной.
/// </summary>
public sealed class ReceiptSendClient(MoneyPost post)
{
    public async Task<ReceiptSendResult> SendAsync(string locationId, string receiptId, ReceiptSendChannel channel, string? to,
        string locale, string? opId, bool smsAllowed, CancellationToken ct)
    {
        if (channel == ReceiptSendChannel.Sms && !smsAllowed) throw new ReceiptSendFailure(ReceiptSendError.Failed);
        JsonNode? answer;
        try
        {
            answer = await post.PostAsync("/receipt-send", new JsonObject
            {
                ["locationId"] = locationId, ["receiptId"] = receiptId, ["channel"] = ReceiptSendRules.Wire(channel),
                ["to"] = to, ["locale"] = locale, ["opId"] = opId, ["max"] = ReceiptSendRules.SendMax(channel),
            }, ct);
        }
        catch (HttpRequestException e)
        {
            throw new ReceiptSendFailure(e.StatusCode switch
            {
                System.Net.HttpStatusCode.NotFound => ReceiptSendError.NotFound,
                System.Net.HttpStatusCode.TooManyRequests => ReceiptSendError.Limit,
                null => ReceiptSendError.Offline,
                _ => ReceiptSendError.Failed,
            });
        }
        return new ReceiptSendResult((int?)answer?["sent"] ?? 1, (string?)answer?["toMasked"], (string?)answer?["link"]);
    }
}

/// <summary>Чек покупателю после продажи: через ОФД (контакт ушёл в фискальный чек) или копией из реестра.</summary>
public static class ReceiptSendDelivery
{
    /// <param name="findReceipt">Продажа заказа в реестре; чек может дойти не сразу — ищем ещё дважды.</param>
    /// <param name="delay">Пауза между поисками; null — две секунды.</param>
    public static async Task<ReceiptDelivery> AfterSaleAsync(ReceiptContact contact, bool ofd, bool smsAvailable,
        Func<CancellationToken, Task<Receipt?>> findReceipt, ReceiptSendClient client, string locale,
        Func<TimeSpan, CancellationToken, Task>? delay, CancellationToken ct)
    {
        if (ofd) return new ReceiptDelivery.Ofd(ReceiptSendRules.Mask(contact));
        var channel = contact.Kind == ReceiptContactKind.Email ? ReceiptSendChannel.Email : ReceiptSendChannel.Sms;
        if (channel == ReceiptSendChannel.Sms && !smsAvailable) return new ReceiptDelivery.Failed(ReceiptSendError.Failed);
        Receipt? receipt = null;
        for (var attempt = 0; attempt < 3 && !ReceiptSendRules.Sendable(receipt); attempt++)
        {
            if (attempt > 0) await (delay ?? Task.Delay)(TimeSpan.FromSeconds(2), ct);
            receipt = await findReceipt(ct);
        }
        if (receipt is null || !ReceiptSendRules.Sendable(receipt)) return new ReceiptDelivery.Failed(ReceiptSendError.NotFound);
        try
        {
            var sent = await client.SendAsync(receipt.LocationId, receipt.Id, channel, contact.Value, locale,
                ReceiptSendRules.OpId(receipt.Id, channel, contact.Value, 0), smsAvailable, ct);
            return new ReceiptDelivery.Sent(sent.ToMasked ?? ReceiptSendRules.Mask(contact));
        }
        catch (ReceiptSendFailure f)
        {
            return new ReceiptDelivery.Failed(f.Reason);
        }
    }
}

/// <summary>Взведённый контакт заказа: контакт, Россия ли, без бумаги, ушёл ли в фискальный чек.</summary>
public sealed record ArmedContact(ReceiptContact? Contact, bool Ru, bool Paperless, bool Stamped);

/// <summary>
/// Контакты покупателя, взведённые на листе оплаты, по заказу: в России контакт уходит в фискальный чек (чек присылает
/// ОФД, без бумаги — если выбрано и ККТ умеет); пробитый с контактом чек помечается, и копию уже не шлём.
/// </summary>
public sealed class ReceiptContactArms
{
    private readonly Dictionary<string, ArmedContact> _arms = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    /// <summary>Контакт для заказа (null — очистить взведённый).</summary>
    public void Arm(string orderId, ReceiptContact? contact, bool ru, bool paperless)
    {
        lock (_gate) _arms[orderId] = new ArmedContact(contact, ru, paperless && contact is not null, false);
    }

    public void Disarm(string orderId)
    {
        lock (_gate) _arms.Remove(orderId);
    }

    /// <summary>Контакт, который надо положить в фискальный чек заказа; null — нечего.</summary>
    public ArmedContact? ForFiscal(string orderId)
    {
        lock (_gate) return _arms.TryGetValue(orderId, out var a) && a is { Ru: true, Contact: not null } ? a : null;
    }

    /// <summary>Чек заказа пробит с контактом.</summary>
    public void MarkStamped(string orderId)
    {
        lock (_gate)
            if (_arms.TryGetValue(orderId, out var a)) _arms[orderId] = a with { Stamped = true };
    }

    /// <summary>Контакт заказа ушёл в фискальный чек — чек пришлёт ОФД.</summary>
    public bool Stamped(string orderId)
    {
        lock (_gate) return _arms.TryGetValue(orderId, out var a) && a.Stamped;
    }
}
