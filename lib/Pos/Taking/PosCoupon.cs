using System.Text.Json.Nodes;
using Garvora.Pos.Coupon;

namespace Garvora.Pos.Taking;

/// <summary>Чем кончилась проверка купона.</summary>
public abstract record PosCouponResult
{
    public sealed record Applied(TicketCoupon Coupon) : PosCouponResult;
    /// <summary>Облако отказало: "unknown", "expired", "used", "minOrder", "inactive", "empty".</summary>
    public sealed record Invalid(string Reason) : PosCouponResult;
    /// <summary>Проверить не удалось: нет сети или облако не ответило.</summary>
    public sealed record Unavailable : PosCouponResult;
}

/// <summary>Правила купона: вид кода и сколько он снимает с чека.</summary>
public static class PosCoupon
{
    /// <summary>Код без пробелов в верхнем регистре; null — кода нет или в нём недопустимые знаки.</summary>
    public static string? Normalize(string? raw)
    {
        var code = string.Concat((raw ?? "").Where(c => !char.IsWhiteSpace(c))).ToUpperInvariant();
        return code.Length is >= 3 and <= 32 && code.All(c => char.IsLetterOrDigit(c) || c is '-' or '_') ? code : null;
    }

    /// <summary>Скидка купона на сумму <paramref name="base"/>: не больше самой суммы.</summary>
    public static double AmountOf(TicketCoupon? coupon, double @base)
    {
        if (coupon is null || @base <= 0) return 0;
        var off = coupon.Type == PosCheckDiscount.Percent ? @base * Math.Clamp(coupon.Value, 0, 100) / 100 : Math.Max(0, coupon.Value);
        return Math.Round(Math.Min(off, @base), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>Купон из ответа облака {"ok", "reason", "coupon": {"code", "type", "value"}}.</summary>
    public static PosCouponResult FromReply(JsonNode? reply)
    {
        if (reply is not JsonObject o) return new PosCouponResult.Unavailable();
        if ((bool?)o["ok"] != true) return new PosCouponResult.Invalid((string?)o["reason"] ?? "unknown");
        return o["coupon"] is JsonObject c && (string?)c["code"] is { } code
            ? new PosCouponResult.Applied(new TicketCoupon(code, (string?)c["type"] ?? PosCheckDiscount.Percent, (double?)c["value"] ?? 0))
            : new PosCouponResult.Unavailable();
    }
}

/// <summary>Чем кончилась проверка кода купона на экране: принят или текст отказа (и скидка, если известна).</summary>
public sealed record PosCouponCheckResult(bool Ok, string? Text, double? Discount);
