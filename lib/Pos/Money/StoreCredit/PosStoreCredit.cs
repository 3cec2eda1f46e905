/*
 * Decides whether a refund may go to store credit and supplies its wording. Block checks in a
 * fixed order: a disabled setting comes first, then a receipt paid online, then a lost cloud
 * connection. So an online-paid receipt on a till without the cloud reports the online reason, and
 * null means credit is allowed. BlockText turns a block reason into one of the PosStoreCreditTexts
 * strings. Fill substitutes named placeholders such as {amount} and {code} in a template.
 */
namespace Garvora.Pos.Money.StoreCredit;

/// <summary>Почему возврат кредитом магазина недоступен.</summary>
public enum StoreCreditBlock
{
    /// <summary>Выключен в настройках точки.</summary>
    Disabled,
    /// <summary>Нет связи с облаком: код кредита выпускает реестр.</summary>
    Offline,
    /// <summary>Чек оплачен снаружи (онлайн) — деньги уходят туда же.</summary>
    ExternalOnline,
}

/// <summary>Слова возврата кредитом магазина.</summary>
public sealed record PosStoreCreditTexts(string Command, string CommandOff, string Method, string Hint, string EmailLabel,
    string EmailPlaceholder, string IssuedTitle, string IssuedMessage, string IssuedEmailed, string BlockOffline, string BlockOnline)
{
    /// <summary>
    /// English is chosen only when the locale begins with "en" in any case, so "en-GB" gets English
    /// while null, "ru" or "fr" get Russian. IssuedMessage keeps {amount} and {code} for Fill to
    /// replace.
    /// </summary>
    public static PosStoreCreditTexts ForLocale(string? locale) => locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true
        ? new("Return to store credit", "Store credit is off for this location", "Store credit",
            "The amount goes onto a credit code the guest spends here later.", "Guest e-mail (optional)", "name@example.com",
            "Store credit issued", "Credit of {amount} issued. Code: {code}", "The code was sent by e-mail.",
            "needs the cloud", "paid online: refunded there")
        : new("Возврат на депозит", "Возврат на депозит выключен для точки", "Депозит магазина",
            "Сумма ляжет на код депозита: гость потратит его здесь позже.", "E-mail гостя (необязательно)", "name@example.com",
            "Депозит выдан", "Депозит на {amount} выдан. Код: {code}", "Код отправлен на e-mail.",
            "нужна связь с облаком", "оплачено онлайн: возврат туда же");
}

/// <summary>Правила возврата кредитом магазина.</summary>
public static class PosStoreCredit
{
    /// <summary>null — кредит доступен.</summary>
    public static StoreCreditBlock? Block(bool enabled, bool online, Receipt target) =>
        !enabled ? StoreCreditBlock.Disabled
        : target.PayMethod == ReceiptPayMethod.ExternalOnline ? StoreCreditBlock.ExternalOnline
        : !online ? StoreCreditBlock.Offline
        : null;

    /// <summary>
    /// Disabled has no short reason of its own and falls through to CommandOff, as would any value
    /// outside the named cases; Offline and ExternalOnline get their brief reasons.
    /// </summary>
    public static string BlockText(PosStoreCreditTexts t, StoreCreditBlock block) => block switch
    {
        StoreCreditBlock.Offline => t.BlockOffline,
        StoreCreditBlock.ExternalOnline => t.BlockOnline,
        _ => t.CommandOff,
    };

    /// <summary>Подставляет {имя} → значение.</summary>
    public static string Fill(string text, params (string Name, string Value)[] values) =>
        values.Aggregate(text, (s, v) => s.Replace("{" + v.Name + "}", v.Value, StringComparison.Ordinal));
}
