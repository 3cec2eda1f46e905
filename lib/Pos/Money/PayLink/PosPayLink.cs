using System.Globalization;

namespace Garvora.Pos.Money.PayLink;

/// <summary>Ссылка на оплату счёта, как её видит касса: канал, состояние ("active", "paid", "cancelled", "expired"), срок, адрес.</summary>
public sealed record PayLinkView(string Id, string Channel, string State, string? ExpiresAt, string? Url)
{
    /// <summary>Состояние на этот момент: активная ссылка с истёкшим сроком — "expired".</summary>
    public string EffectiveState(DateTimeOffset now) =>
        State == "active" && PosPayLink.ParseIso(ExpiresAt) is { } until && until <= now ? "expired" : State;
}

/// <summary>Ответ на вызов ссылки: ссылка или отказ с кодом.</summary>
public abstract record PayLinkCall
{
    public sealed record Ok(PayLinkView View) : PayLinkCall;
    public sealed record Refused(string Code) : PayLinkCall;
}

/// <summary>Настройка оплаты по ссылке у точки.</summary>
public sealed record PayLinkSettings(bool Enabled);

/// <summary>Правила оплаты счёта по ссылке: видимость, каналы, проверки до отправки.</summary>
public static class PosPayLink
{
    /// <summary>Как часто спрашивать состояние выпущенной ссылки.</summary>
    public static TimeSpan PollEvery { get; } = TimeSpan.FromSeconds(15);

    public static bool Visible(PayLinkSettings settings, string? country) => settings.Enabled;

    /// <summary>Каналам e-mail и SMS нужен контакт; ссылка/QR — без него.</summary>
    public static bool NeedsContact(string channel) => channel is "email" or "sms";

    /// <summary>Отказ до сети: "offline" — нет связи, "contact" — контакт канала не подходит; null — можно слать.</summary>
    public static string? LocalRefusal(bool online, string channel, string? contact)
    {
        if (!online) return "offline";
        if (!NeedsContact(channel)) return null;
        var c = (contact ?? "").Trim();
        return channel == "email"
            ? (c.IndexOf('@') is > 0 and var at && c.IndexOf('.', at) > at + 1 && !c.EndsWith('.') ? null : "contact")
            : (c.StartsWith('+') && c.Skip(1).Count(char.IsAsciiDigit) is >= 7 and <= 15 ? null : "contact");
    }

    public static string NewOpId() => "paylink-" + Guid.NewGuid().ToString("N");

    public static DateTimeOffset? ParseIso(string? iso) =>
        DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at) ? at : null;
}

/// <summary>Команда «Ссылка на оплату» общей палитры.</summary>
public static class PosPayLinkCommands
{
    /// <summary>Подпись команды; со ссылкой в ожидании — и её срок.</summary>
    public static string? Label(string id, PosPayLinkTexts t, string? waitingUntil) =>
        id != "payLinkSend" ? null : waitingUntil is { Length: > 0 } time ? PosPayLinkTexts.Fill(t.CommandWaiting, "time", time) : t.Command;

    public static string? Hint(string id, PosPayLinkTexts t) => id == "payLinkSend" ? t.CommandHint : null;
}
