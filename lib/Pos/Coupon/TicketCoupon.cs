namespace Garvora.Pos.Coupon;

/// <summary>Купон на чеке: код и скидка ("pct" — процент, "amount" — сумма), как их подтвердило облако.</summary>
public sealed record TicketCoupon(string Code, string Type, double Value);
