using System.Globalization;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Money.Membership;

/// <summary>План абонемента точки: цена, срок в месяцах, визиты (безлимит или сколько).</summary>
public sealed record MembershipPlan(string Id, string Name, string? Description, long PriceMinor, int ValidityMonths, bool UnlimitedVisits, int? Visits);

/// <summary>Продажа абонемента: план, цена продажи и цена плана, гость (имя, телефон E.164), способ ("cash", "card", "split"),
/// часть наличными при split.</summary>
public sealed record MembershipSaleDraft(string PlanId, string PlanName, long PriceMinor, long ListPriceMinor, string? CustomerName, string? Phone,
    string Tender, long? SplitCashMinor = null);

/// <summary>Выданный абонемент: план, гость, сумма, код (показывается один раз) или его последние знаки.</summary>
public sealed record MembershipSaleDone(string PlanName, string? CustomerName, long AmountMinor, string? Code, string? Last4);

/// <summary>Оплата абонемента: наличными и картой.</summary>
public sealed record MembershipSplit(long CashMinor, long CardMinor);

/// <summary>Правила продажи абонемента: суммы в копейках, телефон гостя, раскладка оплаты, запросы в облако.</summary>
public static class PosMembershipSale
{
    public static long? ParseMinor(string? text) =>
        decimal.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) && v >= 0
            ? (long)Math.Round(v * 100, MidpointRounding.AwayFromZero) : null;

    public static double Major(long minor) => minor / 100d;

    /// <summary>Телефон в E.164: +, затем 10–15 цифр; российский 8XXXXXXXXXX становится +7XXXXXXXXXX. Не телефон — null.</summary>
    public static string? PhoneE164(string? text)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0 || !t.All(c => char.IsAsciiDigit(c) || c is ' ' or '+' or '-' or '(' or ')')) return null;
        var digits = new string(t.Where(char.IsAsciiDigit).ToArray());
        if (!t.StartsWith('+') && digits.Length == 11 && digits[0] == '8') digits = "7" + digits[1..];
        return digits.Length is >= 10 and <= 15 ? "+" + digits : null;
    }

    /// <summary>Гость: никого (абонемент на предъявителя) или телефон (имя по желанию).</summary>
    public static bool GuestOk(string? name, string? phone) =>
        string.IsNullOrWhiteSpace(phone) ? string.IsNullOrWhiteSpace(name) : PhoneE164(phone) is not null;

    /// <summary>Раскладка цены: наличные или карта — целиком; split — без части наличными не раскладывается.</summary>
    public static MembershipSplit? Split(string tender, long priceMinor) => Split(tender, priceMinor, null, out _);

    /// <summary>Раскладка с частью наличными (split): наличных больше нуля и меньше цены, остаток (rest) — картой.</summary>
    public static MembershipSplit? Split(string tender, long priceMinor, long? cashMinor, out long rest)
    {
        rest = 0;
        if (priceMinor <= 0) return null;
        switch (tender)
        {
            case "cash": return new MembershipSplit(priceMinor, 0);
            case "card": rest = priceMinor; return new MembershipSplit(0, priceMinor);
            case "split" when cashMinor is > 0 && cashMinor < priceMinor:
                rest = priceMinor - cashMinor.Value;
                return new MembershipSplit(cashMinor.Value, rest);
            default: return null;
        }
    }

    /// <summary>Планы точки ({ApiBase}/membership, plans).</summary>
    public static async Task<IReadOnlyList<MembershipPlan>> PlansAsync(Func<string, JsonNode?, CancellationToken, Task<JsonNode?>> post,
        string locationId, CancellationToken ct) =>
        ((await post("/membership", new JsonObject { ["action"] = "plans", ["locationId"] = locationId }, ct))?["plans"]?.AsArray() ?? [])
            .OfType<JsonObject>().Select(p => new MembershipPlan((string)p["id"]!, (string?)p["name"] ?? "", (string?)p["description"],
                (long?)p["priceMinor"] ?? 0, (int?)p["validityMonths"] ?? 1, (bool?)p["unlimited"] ?? false, (int?)p["visits"])).ToList();

    /// <summary>Выдаёт абонемент (операция — один раз); ответ — выданный абонемент с кодом.</summary>
    public static async Task<MembershipSaleDone> SellAsync(Func<string, JsonNode?, CancellationToken, Task<JsonNode?>> post, string locationId,
        MembershipSaleDraft d, MembershipSplit split, JsonObject? card, string opId, CancellationToken ct)
    {
        var j = (await post("/membership", new JsonObject
        {
            ["action"] = "sell", ["locationId"] = locationId, ["planId"] = d.PlanId, ["priceMinor"] = d.PriceMinor,
            ["listPriceMinor"] = d.ListPriceMinor, ["customerName"] = d.CustomerName, ["phone"] = d.Phone, ["cashMinor"] = split.CashMinor,
            ["cardMinor"] = split.CardMinor, ["card"] = card, ["opId"] = opId,
        }, ct))!;
        return new MembershipSaleDone(d.PlanName, d.CustomerName, (long?)j["priceMinor"] ?? d.PriceMinor, (string?)j["code"], (string?)j["last4"]);
    }
}
