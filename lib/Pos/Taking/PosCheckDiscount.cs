using Garvora.Core.Money;
using System.Globalization;

namespace Garvora.Pos.Taking;

/// <summary>
/// Ручная скидка на весь чек: процент или сумма. Предел роли задан в процентах
/// (<see cref="Money.RolePermissions.MaxDiscountPercent"/>), сумма сравнивается с ним как доля от суммы чека.
/// </summary>
public static class PosCheckDiscount
{
    public const string Percent = "pct";
    public const string Amount = "amount";
    /// <summary>Ответ <see cref="ParseFor"/>, когда значение больше предела роли.</summary>
    public const double OverLimit = -1;

    public static readonly IReadOnlyList<int> Presets = [5, 10, 15, 20];

    /// <summary>Коды причин скидки с их русским названием по умолчанию.</summary>
    public static readonly IReadOnlyList<(string Code, string Label)> ReasonCodes =
    [
        ("regular", "Постоянный гость"),
        ("complaint", "Жалоба гостя"),
        ("promo", "Акция"),
        ("staff", "Сотрудник"),
        ("other", "Другое"),
    ];

    public static string Unit(string type) => type == Percent ? "%" : "";

    /// <summary>Предел роли в единицах вида скидки: процент, а для суммы — без своего предела (проверяется долей от чека).</summary>
    public static double LimitMax(Money.RolePermissions? perm, string type) =>
        type == Percent ? perm?.MaxDiscountPercent ?? 0 : double.PositiveInfinity;

    /// <summary>Число из поля; пустое, не число, ноль и меньше — null; процент больше 100 — null.</summary>
    public static double? Parse(string? text, string type)
    {
        var s = (text ?? "").Trim().Replace(',', '.');
        if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) || v <= 0 || double.IsNaN(v) || double.IsInfinity(v))
            return null;
        return type == Percent && v > 100 ? null : v;
    }

    /// <summary>Значение из поля или <see cref="OverLimit"/>, когда процент больше предела роли.</summary>
    public static double? ParseFor(Money.RolePermissions? perm, string? text, string type) =>
        Parse(text, type) is { } v ? (v > LimitMax(perm, type) ? OverLimit : v) : null;

    /// <summary>Сколько скидка снимет с суммы; null — значение не разобрать.</summary>
    public static double? TakeFrom(double baseSum, string type, string? text) =>
        Parse(text, type) is { } v ? Take(baseSum, type, v) : null;

    public static double AmountOf(PosCheckDiscountRule rule, double baseSum, string currency = "") =>
        Take(baseSum, rule.Type, rule.Value);

    /// <summary>Ущерб для журнала рисков — сумма скидки.</summary>
    public static double Damage(PosCheckDiscountRule rule, double baseSum) => Take(baseSum, rule.Type, rule.Value);

    private static double Take(double baseSum, string type, double value) =>
        MoneyMath.Round(type == Percent ? baseSum * Math.Min(value, 100) / 100 : Math.Min(value, Math.Max(0, baseSum)));

    /// <summary>Скидка в процентах от суммы чека.</summary>
    public static double PercentOf(PosCheckDiscountRule rule, double baseSum) =>
        rule.Type == Percent ? rule.Value : baseSum <= 0 ? 100 : Take(baseSum, rule.Type, rule.Value) / baseSum * 100;

    /// <summary>Нужна ли подпись старшего: скидка больше предела роли. Уже одобренная скидка не требует нового одобрения.</summary>
    public static bool NeedsApproval(Money.RolePermissions? perm, PosCheckDiscountRule rule, double baseSum) =>
        rule.ApprovalBySub is null && Money.PosPermissions.DiscountNeedsApproval(perm, PercentOf(rule, baseSum));

    /// <summary>То же для значения из поля.</summary>
    public static bool NeedsApproval(Money.RolePermissions? perm, string type, double baseSum, double value) =>
        NeedsApproval(perm, new PosCheckDiscountRule { Type = type, Value = value }, baseSum);

    /// <summary>Черновик скидки из полей; null, когда значение не разобрать. Причина, совпавшая с названием
    /// из <paramref name="reasonLabels"/>, получает его код.</summary>
    public static PosCheckDiscountRule? Draft(string type, string? value, string? reason,
        IReadOnlyDictionary<string, string>? reasonLabels)
    {
        if (type is not (Percent or Amount) || Parse(value, type) is not { } v) return null;
        var text = (reason ?? "").Trim();
        var code = reasonLabels?.FirstOrDefault(kv => kv.Value == text).Key;
        return new PosCheckDiscountRule
        {
            Type = type,
            Value = v,
            Reason = text.Length > 0 ? text : null,
            ReasonCode = text.Length > 0 ? code ?? "other" : null,
        };
    }

    public static string ValueText(double value, string type) =>
        value.ToString(type == Percent ? "0.##" : "0.00", CultureInfo.InvariantCulture);

    public static string ValueLabel(PosCheckDiscountRule rule, string currencySymbol) =>
        rule.Type == Percent ? ValueText(rule.Value, Percent) + "%" : ValueText(rule.Value, Amount) + " " + currencySymbol;

    public static string Detail(PosCheckDiscountRule rule, string currencySymbol) =>
        ValueLabel(rule, currencySymbol) + (rule.Reason is { } r ? " · " + r : "");
}

/// <summary>Ручная скидка на чек и, если она больше предела роли, кто её одобрил.</summary>
public sealed record PosCheckDiscountRule
{
    /// <summary><see cref="PosCheckDiscount.Percent"/> или <see cref="PosCheckDiscount.Amount"/>.</summary>
    public string Type { get; init; } = PosCheckDiscount.Percent;
    public double Value { get; init; }
    public string? Reason { get; init; }
    public string? ReasonCode { get; init; }
    public string? ApprovalBySub { get; init; }
    public string? ApprovalTicket { get; init; }
    public string? ApprovedByName { get; init; }
}
