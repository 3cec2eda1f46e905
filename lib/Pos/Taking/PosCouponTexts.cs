/*
 * Holds the coupon strings for the register screen in two fixed instances, Russian and English,
 * and picks one by locale. Refusal codes from the cloud are turned into messages through a private
 * table. ForLocale chooses English for any locale starting with "en", in any case, and Russian for
 * every other value, including null.
 */
namespace Garvora.Pos.Taking;

/// <summary>Тексты купона на языке кассы (русский; английский для "en").</summary>
public sealed record PosCouponTexts
{
    public string Label { get; init; } = "";
    public string Placeholder { get; init; } = "";
    public string Apply { get; init; } = "";
    public string Remove { get; init; } = "";
    public string Unavailable { get; init; } = "";
    public string RemoveFailed { get; init; } = "";
    /// <summary>
    /// Only settable inside this type, so the Ru and En instances below are the only filled tables.
    /// Both hold "unknown", which ReasonText returns for any code not listed; for example,
    /// "blocked" gives the same text as "unknown".
    /// </summary>
    private IReadOnlyDictionary<string, string> Reasons { get; init; } = new Dictionary<string, string>();

    /// <summary>Текст отказа по коду; незнакомый код — общий отказ.</summary>
    public string ReasonText(string reason) => Reasons.TryGetValue(reason, out var s) ? s : Reasons["unknown"];

    public static PosCouponTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    private static readonly PosCouponTexts Ru = new()
    {
        Label = "Купон",
        Placeholder = "Код купона",
        Apply = "Применить",
        Remove = "Убрать купон",
        Unavailable = "Не удалось проверить купон — нет связи",
        RemoveFailed = "Не удалось убрать купон — нет связи",
        Reasons = new Dictionary<string, string>
        {
            ["unknown"] = "Такого купона нет",
            ["expired"] = "Срок купона истёк",
            ["used"] = "Купон уже использован",
            ["minOrder"] = "Сумма заказа меньше нужной для купона",
            ["inactive"] = "Купон не действует",
            ["empty"] = "Сначала добавьте позиции",
            ["already"] = "На чеке уже есть купон",
        },
    };

    /// <summary>
    /// Uses the same reason keys as the Russian set, so every code resolves to a message in either
    /// locale.
    /// </summary>
    private static readonly PosCouponTexts En = new()
    {
        Label = "Coupon",
        Placeholder = "Coupon code",
        Apply = "Apply",
        Remove = "Remove coupon",
        Unavailable = "Could not check the coupon — no connection",
        RemoveFailed = "Could not remove the coupon — no connection",
        Reasons = new Dictionary<string, string>
        {
            ["unknown"] = "No such coupon",
            ["expired"] = "The coupon has expired",
            ["used"] = "The coupon is already used",
            ["minOrder"] = "The order is below the coupon's minimum",
            ["inactive"] = "The coupon is not active",
            ["empty"] = "Add items first",
            ["already"] = "The ticket already has a coupon",
        },
    };
}
