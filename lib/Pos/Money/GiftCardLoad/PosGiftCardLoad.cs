using System.Net;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Money.GiftCardLoad;

/// <summary>
/// Что можно сделать с картой по номеру: пополнить (последние цифры, остаток), выпустить первым пополнением (InPool —
/// номер из выданных точке заготовок), ничего (причина). Kind — "load", "activate" или null (нельзя).
/// </summary>
public abstract record GiftCardLoadMode(string? Kind)
{
    public sealed record Load(string Last4, long BalanceMinor) : GiftCardLoadMode("load");
    public sealed record Activate(bool InPool) : GiftCardLoadMode("activate");
    public sealed record Blocked(string Reason) : GiftCardLoadMode((string?)null);
}

/// <summary>Шаг окна пополнения: ввод номера, карта проверена, идёт запись, пополнено.</summary>
public enum GiftCardLoadStep { Idle, Resolved, Busy, Success }

/// <summary>Окно пополнения: шаг, проверенная карта и что с ней можно.</summary>
public sealed record GiftCardLoadUi(GiftCardLoadStep Step = GiftCardLoadStep.Idle, string? Code = null, GiftCardLoadMode? Mode = null);

/// <summary>Пополнение подарочной карты: номер карты, подпись режима, запросы в облако ({ApiBase}/giftcard-lookup, -load).</summary>
public static class PosGiftCardLoad
{
    /// <summary>Номер без пробелов и дефисов, буквы заглавные.</summary>
    public static string Normalize(string? text) =>
        new string((text ?? "").Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray()).ToUpperInvariant();

    /// <summary>Номер карты: 6–32 латинских букв и цифр.</summary>
    public static bool IsCardNumber(string normalized) => normalized.Length is >= 6 and <= 32 && normalized.All(char.IsAsciiLetterOrDigit);

    /// <summary>Быстрые суммы пополнения.</summary>
    public static IReadOnlyList<double> Quick { get; } = [500, 1000, 2000, 5000];

    /// <summary>Сумма из поля; не число — 0.</summary>
    public static double Amount(string? text) =>
        double.TryParse((text ?? "").Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) && double.IsFinite(v) && v > 0 ? Math.Round(v, 2) : 0;

    /// <summary>Номер для глаз: только последние четыре знака.</summary>
    public static string Mask(string number) => number.Length <= 4 ? number : "••••" + number[^4..];

    public static string ModeCaption(PosGiftCardLoadTexts t, GiftCardLoadMode mode) => mode switch
    {
        GiftCardLoadMode.Load load => PosGiftCardLoadTexts.Fill(t.ModeLoad, "last4", load.Last4),
        GiftCardLoadMode.Activate a => a.InPool ? t.StateNewPool : t.StateNew,
        GiftCardLoadMode.Blocked b => BlockedText(t, b.Reason),
        _ => "",
    };

    public static string BlockedText(PosGiftCardLoadTexts t, string reason) => reason switch
    {
        "expired" => t.BlockedExpired,
        "invalid" => t.BlockedInvalid,
        _ => t.BlockedOther,
    };

    /// <summary>Карта по номеру.</summary>
    public static async Task<GiftCardLoadMode> LookupAsync(Func<string, JsonNode?, CancellationToken, Task<JsonNode?>> post, string locationId,
        string code, CancellationToken ct)
    {
        var j = (await post("/giftcard-lookup", new JsonObject { ["code"] = code, ["locationId"] = locationId }, ct))!;
        if ((bool?)j["found"] != true) return new GiftCardLoadMode.Activate(false);
        if ((bool?)j["expired"] == true) return new GiftCardLoadMode.Blocked("expired");
        return new GiftCardLoadMode.Load(code.Length >= 4 ? code[^4..] : code, (long?)j["balanceMinor"] ?? 0);
    }

    /// <summary>Пополняет карту; ответ — остаток после и была ли операция уже записана. Истёкшую облако не пополняет (409 — null).</summary>
    public static async Task<(long BalanceMinor, bool Duplicate)?> LoadAsync(Func<string, JsonNode?, CancellationToken, Task<JsonNode?>> post, string locationId, string code,
        long amountMinor, string method, string opId, CancellationToken ct)
    {
        try
        {
            var j = await post("/giftcard-load", new JsonObject
            {
                ["code"] = code, ["amountMinor"] = amountMinor, ["method"] = method, ["opId"] = opId, ["locationId"] = locationId,
            }, ct);
            return ((long?)j?["balanceMinor"] ?? 0, (bool?)j?["duplicate"] ?? false);
        }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.Conflict)
        {
            return null;
        }
    }
}
